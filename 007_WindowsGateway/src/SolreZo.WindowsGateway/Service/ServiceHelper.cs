using System;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Runtime.InteropServices;

namespace SolreZo.WindowsGateway
{
  /// <summary>
  /// Wraps ServiceController and InstallUtil to install, remove, start and stop a Windows service
  /// by name or assembly path.
  /// </summary>
  public static class ServiceHelper
  {
    private const int cServiceTimout = 30;

    /// <summary>
    /// Determines whether the given service is installed.
    /// </summary>
    /// <param name="serviceName">Name of the service.</param>
    /// <returns><c>true</c> if [is installed] [the specified service name]; otherwise, <c>false</c>.</returns>
    private static bool IsInstalled(string serviceName)
    {
      // Reading Status throws when no service of that name can be queried. Any exception here is
      // taken to mean not installed.
      using (ServiceController controller = new ServiceController(serviceName))
      {
        try
        {
          ServiceControllerStatus status = controller.Status;
        }
        catch { return false; }
        return true;
      }
    }

    /// <summary>
    /// Determines whether the specified service name is running.
    /// </summary>
    /// <param name="serviceName">Name of the service.</param>
    /// <returns><c>true</c> if the specified service name is running; otherwise, <c>false</c>.</returns>
    private static bool IsRunning(string serviceName)
    {
      if (!IsInstalled(serviceName))
        return false;

      using (ServiceController controller = new ServiceController(serviceName))
      {
        return (controller.Status == ServiceControllerStatus.Running);
      }
    }

    /// <summary>
    /// Gets the installer for the specified file.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    private static AssemblyInstaller GetInstaller(string filePath)
    {
      if (string.IsNullOrWhiteSpace(filePath))
        throw new ArgumentNullException("Path to file not set.");
      if (!File.Exists(filePath))
        throw new ArgumentException("File not found: " + filePath);

      AssemblyInstaller ret = new AssemblyInstaller(filePath, null);
      // Runs the installer with its own new install context.
      ret.UseNewContext = true;
      return ret;
    }

    /// <summary>
    /// Returns the ServiceControllerStatus name, such as "Running" or "StopPending". Returns
    /// "NotInstalled" when the status cannot be read.
    /// </summary>
    public static string GetState(string serviceName)
    {
      using (ServiceController controller = new ServiceController(serviceName))
      {
        ServiceControllerStatus status;
        try
        {
          status = controller.Status;
        }
        catch { return "NotInstalled"; }
        return status.ToString();
      }
    }

    /// <summary>
    /// Installs the service.
    /// </summary>
    /// <param name="serviceFilePath">The service file path.</param>
    public static void InstallService(string serviceFilePath, string serviceName)
    {
      // get path to installutil
      string runtimeDir = RuntimeEnvironment.GetRuntimeDirectory();
      // InstallUtil is taken from the runtime directory of the CLR running this process, so both
      // use the same framework version.
      string installUtilPath = Path.Combine(runtimeDir, "Installutil.exe");

      // install service
      string installUtilArgs = "\"" + serviceFilePath + "\"";
      Process proc = new Process();
      proc.StartInfo.FileName = installUtilPath;
      proc.StartInfo.Arguments = installUtilArgs;
      proc.StartInfo.UseShellExecute = false;
      proc.StartInfo.CreateNoWindow = true;
      // Returns as soon as InstallUtil starts. Its completion and exit code are not awaited here.
      proc.Start();
    }

    /// <summary>
    /// Uninstalls the service by file.
    /// </summary>
    /// <param name="serviceFile">The service file.</param>
    public static void UninstallServiceByFile(string serviceFile)
    {
      // get path to installutil
      string runtimeDir = RuntimeEnvironment.GetRuntimeDirectory();
      string installUtilPath = Path.Combine(runtimeDir, "Installutil.exe");

      // uninstall service
      string installUtilArgs = "/U \"" + serviceFile + "\"";
      Process proc = new Process();
      proc.StartInfo.FileName = installUtilPath;
      proc.StartInfo.Arguments = installUtilArgs;
      proc.StartInfo.UseShellExecute = false;
      proc.StartInfo.CreateNoWindow = true;
      proc.Start();
    }

    /// <summary>
    /// Starts the service.
    /// </summary>
    /// <param name="serviceName">Name of the service.</param>
    public static void StartService(string serviceName)
    {
      // A service that is not installed is ignored instead of raising an error.
      if (!IsInstalled(serviceName))
        return;

      using (ServiceController controller = new ServiceController(serviceName))
      {
        try
        {
          if (controller.Status != ServiceControllerStatus.Running)
          {
            controller.Start();
            // Blocks up to cServiceTimout (30) seconds. A System.ServiceProcess.TimeoutException
            // is thrown if Running is not reached.
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(cServiceTimout));
          }
        }
        catch
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Stops the service.
    /// </summary>
    /// <param name="serviceName">Name of the service.</param>
    public static void StopService(string serviceName)
    {
      if (!IsInstalled(serviceName))
        return;

      using (ServiceController controller = new ServiceController(serviceName))
      {
        try
        {
          if (controller.Status != ServiceControllerStatus.Stopped)
          {
            controller.Stop();
            // Blocks up to 30 seconds for Stopped. A timeout raises
            // System.ServiceProcess.TimeoutException to the caller.
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(cServiceTimout));
          }
        }
        catch
        {
          throw;
        }
      }
    }
  }
}
