/*
 * Checks Browser.IsSupport against the configured browser list; the assembly attribute runs test
 * classes one after another, so tests that share registry keys and file names don't overlap.
 */
using norlatec.iKeyHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iKeyHelper.Tests
{
    public class BrowserTests
    {
        private static bool IsSupport(string strName, string strVersion)
        {
            return new Browser { Name = strName, Version = strVersion }.IsSupport();
        }

        [Fact]
        public void NewerVersionOfListedBrowserIsSupported()
        {
            Assert.True(IsSupport("Chrome", "50.0.2661.102"));
        }

        [Fact]
        public void OlderPlusEntryVersionPrefixEntryAndUnlistedBrowser()
        {
            // A version below a plus entry, a non-matching prefix and an unlisted name each give
            // false.
            Assert.False(IsSupport("Chrome", "48.0.2564.116"));
            Assert.True(IsSupport("IE", "11.0.9600"));
            Assert.False(IsSupport("IE", "10.0.9200"));
            Assert.False(IsSupport("Sogou", "11.0"));
        }
    }
}
