namespace BrareRix.Services;

public sealed class WindowsElevationService
{
    /// <summary>
    /// True when elevated on Windows, or running as root elsewhere.
    /// </summary>
    public bool IsRunningAsAdministrator() => Environment.IsPrivilegedProcess;
}
