/*
 * Extension methods on ServiceController that check whether a service name is registered, stop a
 * service and wait for it, and restart it by stopping and then starting. Both waits share one
 * 30-second limit.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace SendDataAgent.Windows.Extensions
{
    public static class ServiceControllerExtensions
    {
        private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Whether the service manager knows a service of this name.
        /// </summary>
        public static bool Instalado(this ServiceController serviceController, string serviceName)
        {
            // Lists every service on the machine and compares names ignoring case, so "spooler"
            // matches a service named "Spooler".
            return ServiceController.GetServices().Any(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
        }

        public static void ReIniciar(this ServiceController serviceController)
        {
            serviceController.Parar();
            serviceController.Start();
            // WaitForStatus throws System.ServiceProcess.TimeoutException if Running is not
            // reached within 30 seconds.
            serviceController.WaitForStatus(ServiceControllerStatus.Running, _timeout);
        }

        public static void Parar(this ServiceController serviceController)
        {
            // A service that is already stopped is left alone, so ReIniciar also starts a service
            // that was not running.
            if (serviceController.Status != ServiceControllerStatus.Stopped)
            {
                serviceController.Stop();
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, _timeout);
            }
        }
    }
}
