namespace Ixtalor.ShellProvider.Helpers;

public static class OperatingSystemHelper
{
    /// <summary>
    /// The current operating system: Win32NT or Unix (Linux and macOS).
    /// </summary>
    public static PlatformID GetCurrentOS()
        => OperatingSystem.IsWindows() ? PlatformID.Win32NT : Environment.OSVersion.Platform;

    /// <summary>
    /// The shell scripts run in when they name none.
    /// </summary>
    public static string GetDefaultShell()
        => GetCurrentOS() == PlatformID.Win32NT ? "cmd" : "bash";
}
