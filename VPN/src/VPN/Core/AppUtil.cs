/*
 * Static helpers for Windows processes. They check whether the current identity holds the
 * Administrators role and locate the running executable and its folder. They can also start a file
 * beside the executable, or the executable itself, optionally through the "runas" elevation verb.
 * The launch and file-check helpers hand any exception to ExceptionManager and return false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace VPN.Core;

public class AppUtil
{
    public static bool IsAdministrator()
    {
        var identity = WindowsIdentity.GetCurrent();
        if (identity == null) { return false; }
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static string GetAppFilePath()
    {
        return Process.GetCurrentProcess().MainModule!.FileName;
    }

    public static string GetAppDirectoryPath()
    {
        return Path.GetDirectoryName(GetAppFilePath());
    }

    /// <summary>
    /// Resolves appFileName against the executable's folder, so only files shipped beside the app
    /// are reached. Shell execution is needed for both the hidden window style and the Verb. True
    /// means a process was started, not that it finished or succeeded.
    /// </summary>
    public static bool ExecuteLocalAppFileInHiddenWindow(string appFileName, string arguments, bool runAsAdmin = false)
    {
        try
        {
            var file = Path.Combine(GetAppDirectoryPath(), appFileName);
            var processInfo = new ProcessStartInfo
            {
                FileName = file,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            if (runAsAdmin) { processInfo.Verb = "runas"; }
            processInfo.Arguments = arguments;
            var process = Process.Start(processInfo);
            if (process != null) { return true; }
        }
        catch (Exception e)
        {
            ExceptionManager.CaptureException(e);
        }
        return false;
    }

    public static bool IsLocalAppFileExists(string fileName)
    {
        try {
            return File.Exists(Path.Combine(GetAppDirectoryPath(), fileName));
        }
        catch (Exception e) {
            ExceptionManager.CaptureException(e);
        }
        return false;
    }

    /// <summary>
    /// Relaunches this same executable elevated with the given arguments; VPNApp passes command
    /// words such as "start-service". If the user declines the elevation prompt, an exception is
    /// thrown and false is returned.
    /// </summary>
    public static bool ExecuteAppCommandWithAdminRights(string arguments)
    {
        try
        {
            var processInfo = new ProcessStartInfo
            {
                FileName = GetAppFilePath(),
                UseShellExecute = true,
                Verb = "runas",
                Arguments = arguments
            };
            var process = Process.Start(processInfo);
            if (process != null) { return true; }
        }
        catch (Exception e)
        {
            ExceptionManager.CaptureException(e);
        }
        return false;
    }
}
