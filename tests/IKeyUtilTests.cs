/*
 * Tests IKeyUtil against a faked installation. Registry values under the current user give the
 * install folder and version, a service entry is written in the layout the ServiceController stub
 * reads, and a renamed copy of /bin/sleep runs as the key process. xunit builds a new instance for
 * each test, so each test gets its own temporary folder. Dispose removes whatever a test may have
 * made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using norlatec.iKeyHelper;
using Xunit;

namespace iKeyHelper.Tests
{
    public class IKeyUtilTests : IDisposable
    {
        private const string IKEY_KEY = @"Software\Eport\Eport_Ikey";
        private const string SERVICE_KEY = @"SYSTEM\CurrentControlSet\Services\IKeyService";
        /// <summary>
        /// Ends with a separator because file names are appended to it by plain concatenation, both
        /// here and through InstallPath.
        /// </summary>
        private readonly string strDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        private Process keyProcess;

        public IKeyUtilTests()
        {
            Directory.CreateDirectory(strDir);
        }

        public void Dispose()
        {
            // RestartServer may already have ended the process, and Kill on an exited process
            // throws.
            if (keyProcess != null && !keyProcess.HasExited)
            {
                keyProcess.Kill();
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(IKEY_KEY, true))
            {
                // key? covers tests that never made the key; false stops DeleteValue from throwing
                // when the value is absent.
                key?.DeleteValue("InstallPath", false);
                key?.DeleteValue("InstallerVer", false);
            }
            Registry.LocalMachine.DeleteSubKeyTree(SERVICE_KEY, false);
            Directory.Delete(strDir, true);
        }

        /// <summary>
        /// Overwrites Status on each call, so one test can step the service through several states;
        /// the default program exists, so the stub's Start succeeds.
        /// </summary>
        private static void RegisterService(ServiceControllerStatus status, string strImagePath = "/bin/sleep")
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SERVICE_KEY))
            {
                key.SetValue("ImagePath", strImagePath);
                key.SetValue("Status", (int)status, RegistryValueKind.DWord);
            }
        }

        // A copy of /bin/sleep under the configured IKeyProcessName, waited for until it runs under that name.
        private void StartKeyProcess()
        {
            string strName = ConfigurationUtil.GetIKeyProcessName();
            File.Copy("/bin/sleep", strDir + strName);
            keyProcess = Process.Start(strDir + strName, "60");
            // Polls up to 100 times 50 ms, about 5 s, until a process with this name and Id is
            // listed, then goes on without failing.
            for (int i = 0; i < 100 && !Process.GetProcessesByName(strName).Any(p => p.Id == keyProcess.Id); i++)
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void InstalledAndVersionFromRegistry()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(IKEY_KEY))
            {
                key.SetValue("InstallPath", strDir);
                key.SetValue("InstallerVer", "2.0.1");
            }
            File.WriteAllText(strDir + "CnEport.Pub.WebSocketServer.exe", "");
            File.WriteAllText(strDir + "CnEport.Pub.WinService.exe", "");
            IKeyUtil ikeyUtil = new IKeyUtil();

            Assert.True(ikeyUtil.IsIKeyInstalled());
            Assert.Equal("2.0.1", ikeyUtil.GetInstallerVersion());
            File.Delete(strDir + "CnEport.Pub.WinService.exe");
            Assert.False(ikeyUtil.IsIKeyInstalled());
        }

        [Fact]
        public void ServiceStatusFollowsServiceAndKeyProcess()
        {
            IKeyUtil ikeyUtil = new IKeyUtil();
            // No service gives -3, Stopped gives -1, StartPending gives -2, and Running with the
            // key process up gives 0.
            Assert.Equal(-3, ikeyUtil.IsServiceStatusOK());
            RegisterService(ServiceControllerStatus.Stopped);
            Assert.Equal(-1, ikeyUtil.IsServiceStatusOK());
            RegisterService(ServiceControllerStatus.StartPending);
            Assert.Equal(-2, ikeyUtil.IsServiceStatusOK());
            RegisterService(ServiceControllerStatus.Running);
            StartKeyProcess();
            Assert.Equal(0, ikeyUtil.IsServiceStatusOK());
        }

        [Fact]
        public void RestartServerEndsKeyProcessAndStartsService()
        {
            RegisterService(ServiceControllerStatus.Stopped);
            StartKeyProcess();

            Assert.True(new IKeyUtil().RestartServer(false));
            Assert.Equal((int)ServiceControllerStatus.Running, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + SERVICE_KEY, "Status", null));
            Assert.True(keyProcess.WaitForExit(5000));
        }

        [Fact]
        public async Task RestartServerReinstallsWhenStartFails()
        {
            // The service's program is missing until InstallUtil.exe installs it; both runs print more than a pipe holds.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(IKEY_KEY))
            {
                key.SetValue("InstallPath", strDir);
            }
            // The program file doesn't exist yet, so the stub's Start throws and
            // RestartServer(true) must reinstall.
            RegisterService(ServiceControllerStatus.Stopped, strDir + "CnEport.Pub.WinService.exe");
            // The script prints 30000 lines and, unless its first argument is /u, creates the file
            // named by that argument, so only the install run makes the service program exist.
            File.WriteAllText(strDir + "InstallUtil.exe", "#!/bin/sh\nseq 30000\n[ \"$1\" = /u ] || touch \"$1\"\n");
            Process.Start("chmod", "+x " + strDir + "InstallUtil.exe").WaitForExit();

            Task<bool> taskRestart = Task.Run(() => new IKeyUtil().RestartServer(true));
            // WhenAny yields the restart task only if it ends within 20 s, so a RestartServer that
            // stops progressing fails here instead of blocking the run.
            Assert.Same(taskRestart, await Task.WhenAny(taskRestart, Task.Delay(20000)));
            Assert.True(await taskRestart);
            Assert.Equal((int)ServiceControllerStatus.Running, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + SERVICE_KEY, "Status", null));
        }

        [Fact]
        public void RestartServerWithoutServiceFails()
        {
            Assert.False(new IKeyUtil().RestartServer(false));
        }
    }
}
