/*
 * Chooses what the executable does from its first argument only: run as a Windows service, run in
 * the console, or manage the service's registration and state. Service commands act on the name in
 * ServiceName and return 0; an unknown command prints usage and returns 1.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// Entry point: runs the gateway as a Windows service, or in the console with "--console".
    /// "--install", "--uninstall", "--start", "--stop" and "--state" manage the service through <see cref="ServiceHelper" />.
    /// </summary>
    public static class Program
    {
        public const string ServiceName = "SolreZo.WindowsGateway";

        public static int Main(string[] args)
        {
            // Leading '-' and '/' are stripped and the text is lowercased, so "--Console",
            // "/console" and "-console" all select the console. No argument, or "--" alone, gives
            // the empty string.
            string command = args.Length > 0 ? args[0].TrimStart('-', '/').ToLowerInvariant() : string.Empty;
            // Install and uninstall need the path of this running executable.
            string serviceFile = Assembly.GetExecutingAssembly().Location;
            switch (command)
            {
                case "install":
                    ServiceHelper.InstallService(serviceFile, ServiceName);
                    return 0;
                case "uninstall":
                    ServiceHelper.UninstallServiceByFile(serviceFile);
                    return 0;
                case "start":
                    ServiceHelper.StartService(ServiceName);
                    return 0;
                case "stop":
                    ServiceHelper.StopService(ServiceName);
                    return 0;
                case "state":
                    Console.WriteLine(ServiceHelper.GetState(ServiceName));
                    return 0;
                case "console":
                    return RunInConsole();
                // Without a command the process is taken to be started by the service control
                // manager.
                case "":
                    ServiceBase.Run(new WindowsGatewayService());
                    return 0;
                default:
                    Console.Error.WriteLine("Usage: SolreZo.WindowsGateway.exe [--console | --install | --uninstall | --start | --stop | --state]");
                    return 1;
            }
        }

        private static int RunInConsole()
        {
            var service = new WindowsGatewayService();
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process alive, so the main thread can stop the gateway
                // itself after the event is set.
                e.Cancel = true;
                stopped.Set();
            };
            service.StartGateway();
            // Printed after StartGateway, so the settings it loaded are used.
            Console.WriteLine("Windows Gateway running on port {0}, files in {1}. Press Ctrl+C to stop.", WindowsGateway.Settings.HTTPPort, WindowsGateway.ApplicationDataPath);
            stopped.WaitOne();
            service.StopGateway();
            return 0;
        }
    }
}
