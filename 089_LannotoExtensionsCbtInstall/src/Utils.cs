/*
 * Logging and service-control helpers shared by the installer.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace Lannoto.Extensions.CbtInstall
{
    public class Utils
    {
        #region Private Constants

        private const string ServiceSubAgent = "Lannoto.SubAgent.exe";

        #endregion


        #region Public Methods

        /// <summary>
        /// Prefixes each line with local time as dd/MM/yyyy HH:mm:ss; a null writer makes the call
        /// a no-op.
        /// </summary>
        public static void Log(string message, TextWriter writer)
        {
            if (writer != null)
                writer.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + message);
        }

        /// <summary>
        /// Finds the service by exact, case-sensitive service name and returns after logging when
        /// it is missing or in any state other than Running, such as StopPending. Otherwise it
        /// stops the service and waits up to 120000 ms, which is two minutes. A wait timeout or any
        /// other failure is rethrown wrapped, with the original as InnerException.
        /// </summary>
        internal static void StopSubagentServiceIfRunning(TextWriter writer)
        {
            try
            {
                Log("Service: Lannoto.SubAgent.exe", writer);

                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == ServiceSubAgent);
                if (service == null)
                {
                    Utils.Log("Service not found", writer);
                    return;
                }

                if (service.Status != ServiceControllerStatus.Running)
                {
                    Utils.Log("Service not running", writer);
                    return;
                }

                Utils.Log("Stopping service...", writer);

                var timeout = TimeSpan.FromMilliseconds(2*60*1000);
                
                var controller = new ServiceController(ServiceSubAgent);
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout); // 2 mins in case of client's in progress job

                Utils.Log("Service stopped", writer);
            }
            catch (Exception ex)
            {
                throw new Exception("Exception in StopSubagentServiceIfRunning", ex);
            }
        }

        #endregion
    }
}
