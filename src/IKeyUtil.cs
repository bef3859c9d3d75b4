/*
 * Manages a Windows service found by a configured name, together with the registry values and
 * files of its installation. RestartServer kills the service's processes, then stops and starts
 * the service. When allowed, it falls back to InstallUtil.exe from the install folder read from
 * the registry to uninstall and reinstall the service, and then calls itself once more without the
 * fallback. IsIKeyInstalled, GetInstallerVersion and IsServiceStatusOK only read that registry
 * key, those files, the service list and the running processes. Service names are matched without
 * regard to case.
 */
using Eport.PreInput.Utils.helper;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace norlatec.iKeyHelper
{
    public class IKeyUtil
    {
        private LoggerHelper logger = new LoggerHelper(typeof(IKeyUtil), "IKeyHelper");

        /// <summary>
        /// 重新启动服务
        /// </summary>
        /// <param name="bTryReInstallServer">当没有服务时，是否尝试重新安装</param>
        public bool RestartServer(bool bTryReInstallServer)
        {
            // Returns true only when Start succeeds. With bTryReInstallServer false, a missing
            // service or a failed start gives false. With it true, a failed start leads to
            // uninstall and then install, and a missing service leads straight to install; each is
            // followed by one more attempt without the fallback.
            string ikeyServerName = ConfigurationUtil.GetIKeyServerName();
            ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();
            // bNeedUninstall records that the service was found. The install step below runs only
            // when it is false, either because no service matched or because the uninstall
            // succeeded. bNeedReInstall is set only when a start fails and reinstalling is
            // allowed.
            bool bNeedUninstall = false;
            bool bNeedReInstall = false;
            foreach (ServiceController service in services)
            {
                if (service.ServiceName.ToLower().Equals(ikeyServerName.ToLower()))
                {
                    bNeedUninstall = true;
                    string ikeyProcessName = ConfigurationUtil.GetIKeyProcessName();
                    //杀进程
                    Process[] ps_Server = System.Diagnostics.Process.GetProcessesByName("CnEport.Pub.WinService");
                    if (ps_Server != null && ps_Server.Length > 0)
                    {
                        foreach (Process process in ps_Server)
                        {
                            process.Kill();
                            logger.WriteInfoLog("RestartServer->服务进程关闭! ProcessID=" + process.Id
                                + ",ProcessName=" + process.ProcessName);
                        }
                    }
                    ps_Server = System.Diagnostics.Process.GetProcessesByName(ikeyProcessName);
                    if (ps_Server != null && ps_Server.Length > 0)
                    {
                        foreach (Process process in ps_Server)
                        {
                            process.Kill();
                            logger.WriteInfoLog("RestartServer->主程序进程关闭! ProcessID=" + process.Id
                                + ",ProcessName=" + process.ProcessName);
                        }
                    }

                    // Stop only asks the service to stop, so the stop is waited for before Start.
                    // Stop errors are ignored so that an already stopped service still reaches
                    // Start.
                    try
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    catch
                    {
                    }
                    try
                    {
                        service.Start(); //启动KeyHelper服务
                        logger.WriteInfoLog("RestartServer->服务重启成功~");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        logger.WriteErrLog("RestartServer->服务重启失败!" + ex.Message, ex);
                        if (bTryReInstallServer)
                        {
                            // There is no return here, so control leaves the match and falls
                            // through to the uninstall and install steps below.
                            bNeedReInstall = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }

            RegUtil ru = new RegUtil();
            // File names are appended to this path with no separator added, so the registry value
            // must end with a backslash for the tool and service paths to resolve.
            string strInstallPath = ru.Get_HKCU_HKLM_Value(@"Software\Eport\Eport_Ikey", "InstallPath");

            if (bNeedReInstall)
            {
                // With an empty install path, bNeedUninstall stays true, the install step is
                // skipped and the method returns false.
                if (strInstallPath != null && strInstallPath.Trim().Length > 0)
                {
                    ProcessStartInfo processStartInfo = new ProcessStartInfo();
                    processStartInfo.RedirectStandardOutput = true;
                    processStartInfo.RedirectStandardError = true;
                    processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    processStartInfo.CreateNoWindow = true;
                    processStartInfo.UseShellExecute = false;
                    processStartInfo.FileName = strInstallPath + @"InstallUtil.exe";
                    // /u makes InstallUtil uninstall the service executable. Any text on standard
                    // error counts as failure and returns false before any install.
                    processStartInfo.Arguments = " /u \"" + strInstallPath + @"CnEport.Pub.WinService.exe" + "\"";
                    using (var process = Process.Start(processStartInfo))
                    {
                        // Standard output is read in the background while standard error is read,
                        // so that neither pipe fills up and blocks the installer.
                        Task<string> taskMsg = process.StandardOutput.ReadToEndAsync();
                        string strErr = process.StandardError.ReadToEnd();
                        process.WaitForExit();
                        if (strErr != null && strErr.Trim().Length > 0)
                        {
                            logger.WriteInfoLog("RestartServer->服务卸载报错:" + strErr);
                            return false;
                        }
                        string strMsg = taskMsg.Result;
                        logger.WriteInfoLog("RestartServer->服务卸载成功." + strMsg);
                    }
                    // Clearing the flag lets the install step below run.
                    bNeedUninstall = false;
                }
            }
            if (!bNeedUninstall)//安装服务
            {
                // Installing happens only when the caller allows it; otherwise a missing service
                // just returns false.
                if (bTryReInstallServer)
                {
                    if (strInstallPath != null && strInstallPath.Trim().Length > 0)
                    {
                        ProcessStartInfo processStartInfo = new ProcessStartInfo();
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.RedirectStandardError = true;
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processStartInfo.CreateNoWindow = true;
                        processStartInfo.UseShellExecute = false;
                        processStartInfo.FileName = strInstallPath + @"InstallUtil.exe";
                        // The same tool without /u installs the service executable.
                        processStartInfo.Arguments = "\"" + strInstallPath + @"CnEport.Pub.WinService.exe" + "\"";
                        using (var process = Process.Start(processStartInfo))
                        {
                            // Read as in the uninstall above, so that a full pipe blocks neither side.
                            Task<string> taskMsg = process.StandardOutput.ReadToEndAsync();
                            string strErr = process.StandardError.ReadToEnd();
                            process.WaitForExit();
                            if (strErr != null && strErr.Trim().Length > 0)
                            {
                                logger.WriteInfoLog("RestartServer->服务安装报错:" + strErr);
                                return false;
                            }
                            string strMsg = taskMsg.Result;
                            logger.WriteInfoLog("RestartServer->服务卸载成功!" + strMsg);
                        }

                        //重新启动服务
                        return RestartServer(false);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 是否已安装护U服务
        /// </summary>
        /// <returns></returns>
        public bool IsIKeyInstalled()
        {
            // True only when the registry install path is set, the folder exists, and both the
            // WebSocket server executable and the service executable are in it. As in
            // RestartServer, the path must end with a separator because file names are appended
            // directly.
            RegUtil ru = new RegUtil();
            string strInstallPath = ru.Get_HKCU_HKLM_Value(@"Software\Eport\Eport_Ikey", "InstallPath");
            if (strInstallPath == null || string.IsNullOrEmpty(strInstallPath))
            { return false; }
            if (!Directory.Exists(strInstallPath)) { return false; }
            if (!File.Exists(strInstallPath + @"CnEport.Pub.WebSocketServer.exe") ||
                !File.Exists(strInstallPath + @"CnEport.Pub.WinService.exe"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取已安装的端普控件的版本
        /// </summary>
        /// <returns></returns>
        public string GetInstallerVersion()
        {
            RegUtil ru = new RegUtil();
            // Returns the InstallerVer value from the same registry key that holds InstallPath,
            // without parsing it.
            string strVersion = ru.Get_HKCU_HKLM_Value(@"Software\Eport\Eport_Ikey", "InstallerVer");
            return strVersion;
        }

        /// <summary>
        /// 检查服务的运行状态
        /// </summary>
        /// <returns>
        /// 0->正常
        /// -1->服务不在运行状态
        /// -2->服务进程尚未建立
        /// -3->服务不存在
        /// </returns>
        public int IsServiceStatusOK()
        {
            // For example, a service in StartPending or Running with no process of the configured
            // name gives -2, and a service in any other state gives -1. No service of that name
            // gives -3. A result of 0 needs both a starting or running service and at least one
            // matching process.
            string ikeyServerName = ConfigurationUtil.GetIKeyServerName();
            ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName.ToLower().Equals(ikeyServerName.ToLower()))
                {
                    if (ServiceControllerStatus.StartPending.Equals(service.Status) || ServiceControllerStatus.Running.Equals(service.Status))
                    {
                        string ikeyProcessName = ConfigurationUtil.GetIKeyProcessName();
                        Process[] ps = Process.GetProcessesByName(ikeyProcessName);
                        if (ps == null || ps.Length == 0)
                        {
                            return -2;
                        }
                        else
                        { return 0; }
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            return -3;
        }

    }
}
