// Stand-in for the Windows account types WindowsIdentity, WindowsPrincipal and WindowsBuiltInRole
// on machines without Windows: the Administrator role means the effective user is root.
namespace System.Security.Principal;

public enum WindowsBuiltInRole
{
    Administrator,
}

public class WindowsIdentity : IDisposable
{
    public static WindowsIdentity GetCurrent() => new();

    public void Dispose()
    {
    }
}

public class WindowsPrincipal
{
    public WindowsPrincipal(WindowsIdentity identity)
    {
    }

    public bool IsInRole(WindowsBuiltInRole role) => role == WindowsBuiltInRole.Administrator && Environment.IsPrivilegedProcess;
}
