// Stand-in for the Windows account types WindowsIdentity, WindowsPrincipal and WindowsBuiltInRole
// on machines without Windows: the Administrator role means the effective user is root.
namespace System.Security.Principal;

public enum WindowsBuiltInRole
{
    Administrator,
}

public class WindowsIdentity : IDisposable
{
    private WindowsIdentity(bool isRoot)
    {
        IsRoot = isRoot;
    }

    internal bool IsRoot { get; }

    public static WindowsIdentity GetCurrent() => new(Environment.IsPrivilegedProcess);

    public void Dispose()
    {
    }
}

public class WindowsPrincipal
{
    private readonly WindowsIdentity _identity;

    public WindowsPrincipal(WindowsIdentity identity)
    {
        _identity = identity;
    }

    public bool IsInRole(WindowsBuiltInRole role) => role == WindowsBuiltInRole.Administrator && _identity.IsRoot;
}
