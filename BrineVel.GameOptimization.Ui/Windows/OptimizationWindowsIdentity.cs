using System.Security.Principal;

namespace BrineVel.GameOptimization.Windows;

public static class OptimizationWindowsIdentity
{
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The SID of the account this process runs as; empty when Windows gives none.
    /// </summary>
    public static string UserSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value ?? string.Empty;
    }
}
