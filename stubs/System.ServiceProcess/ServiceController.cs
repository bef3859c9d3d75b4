// Stands in for Windows' service control manager on machines without one. Services live where
// Windows keeps them: one registry key a service under
// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\NAME, with ImagePath (the service's
// program) and Status (a ServiceControllerStatus number; none means Stopped).
using System.IO;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    /// <summary>
    /// 服务状态,数值同Windows
    /// </summary>
    public enum ServiceControllerStatus
    {
        /// <summary>
        /// Only three of Windows' states are defined here; the real enum also has StopPending,
        /// ContinuePending, PausePending and Paused.
        /// </summary>
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    /// <summary>
    /// 服务
    /// </summary>
    public class ServiceController
    {
        private const string SERVICES_KEY = @"SYSTEM\CurrentControlSet\Services";

        private ServiceController(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                object objStatus = GetValue("Status");
                return objStatus == null ? ServiceControllerStatus.Stopped : (ServiceControllerStatus)Convert.ToInt32(objStatus);
            }
        }

        /// <summary>
        /// 列出已注册的服务
        /// </summary>
        public static ServiceController[] GetServices()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SERVICES_KEY))
            {
                string[] arrNames = key == null ? new string[0] : key.GetSubKeyNames();
                return Array.ConvertAll(arrNames, strName => new ServiceController(strName));
            }
        }

        /// <summary>
        /// Only checks that ImagePath names an existing file and writes Running to the registry;
        /// the real Start asks the service control manager to run the program.
        /// </summary>
        public void Start()
        {
            string strImagePath = GetValue("ImagePath") as string;
            if (!File.Exists(strImagePath))
            {
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": no program " + strImagePath);
            }
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        /// <summary>
        /// 等待服务进入指定状态,超时抛出TimeoutException
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime dtEnd = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= dtEnd)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus);
                }
                Threading.Thread.Sleep(250);
            }
        }

        private object GetValue(string strName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SERVICES_KEY + "\\" + ServiceName))
            {
                return key == null ? null : key.GetValue(strName);
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SERVICES_KEY + "\\" + ServiceName))
            {
                key.SetValue("Status", (int)status, RegistryValueKind.DWord);
            }
        }
    }
}
