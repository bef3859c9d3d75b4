/*
 * Tests MD5Util's hashing, zip extraction and card calls, using fixed file names that each test
 * creates and deletes itself.
 */
using System.IO;
using System.IO.Compression;
using norlatec.iKeyHelper;
using Xunit;

namespace iKeyHelper.Tests
{
    public class MD5UtilTests
    {
        // Under Mono on Linux these are plain file names in the current folder.
        private const string SYSTEM32_FILE = @"C:\Windows\System32\a.dll";
        private const string SYSWOW64_FILE = @"C:\Windows\SysWOW64\b.dll";

        [Fact]
        public void Md5OfString()
        {
            // The expected value is the well-known MD5 of "hello", written as 32 lowercase hex
            // digits.
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", MD5Util.GetMD5Str("hello"));
        }

        [Fact]
        public void Md5OfFileListUsesRealSizes()
        {
            // a.dll is written under the System32 name and b.dll under SysWOW64; their sizes of 3
            // and 6 bytes replace the 0 and 9 given in the list.
            File.WriteAllText(SYSTEM32_FILE, "abc");
            File.WriteAllText(SYSWOW64_FILE, "hello!");
            try
            {
                // The MD5 of "a.dll#3@b.dll#6".
                Assert.Equal("b0c0693c9bc0327d16cc8d6ef7a0f916", MD5Util.GetLocalMD5Str("a.dll#0@b.dll#9"));
                // c.dll is in neither folder, so the whole list yields an empty string.
                Assert.Equal("", MD5Util.GetLocalMD5Str("a.dll#0@c.dll#1"));
            }
            finally
            {
                File.Delete(SYSTEM32_FILE);
                File.Delete(SYSWOW64_FILE);
            }
        }

        [Fact]
        public void EmptyInputGivesEmptyString()
        {
            // Empty and null input give an empty string, not the MD5 of nothing.
            Assert.Equal("", MD5Util.GetMD5Str(""));
            Assert.Equal("", MD5Util.GetMD5Str(null));
            Assert.Equal("", MD5Util.GetLocalMD5Str(""));
        }

        [Fact]
        public void ExtractZipFile()
        {
            string strDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(strDir, "src"));
            try
            {
                File.WriteAllText(Path.Combine(strDir, "src", "f.txt"), "zipped");
                string strZip = Path.Combine(strDir, "t.zip");
                ZipFile.CreateFromDirectory(Path.Combine(strDir, "src"), strZip);

                // The out folder doesn't exist beforehand; a missing zip gives false rather than
                // an exception.
                Assert.True(MD5Util.ExtractZipFile(strZip, Path.Combine(strDir, "out")));
                Assert.Equal("zipped", File.ReadAllText(Path.Combine(strDir, "out", "f.txt")));
                Assert.False(MD5Util.ExtractZipFile(Path.Combine(strDir, "none.zip"), Path.Combine(strDir, "out")));
            }
            finally
            {
                Directory.Delete(strDir, true);
            }
        }

        [Fact]
        public void OpenAndCloseCard()
        {
            // Order matters: closing fails before the card has been opened and succeeds after.
            Assert.False(MD5Util.CanCloseCard());
            Assert.True(MD5Util.CanOpenCard());
            Assert.True(MD5Util.CanCloseCard());
            Assert.Equal("1.0", MD5Util.GetLocalCardVersion());
        }
    }
}
