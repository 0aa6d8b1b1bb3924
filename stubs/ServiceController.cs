// Stand-in for System.ServiceProcess.ServiceController on machines without Windows.
// It asks sc.exe on PATH (stubs/sc.exe here) to query, start and stop the service.
using System.Diagnostics;
using System.Threading;

namespace System.ServiceProcess;

/// <summary>
/// Three states only; the real enum also has four pending ones.
/// </summary>
public enum ServiceControllerStatus
{
    Stopped,
    Running,
    Paused,
}

public class ServiceController : IDisposable
{
    private readonly string _serviceName;

    public ServiceController(string serviceName)
    {
        _serviceName = serviceName;
    }

    /// <summary>
    /// Queries sc.exe on each read; the real class caches the status until Refresh is called.
    /// </summary>
    public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(RunSc("query"), ignoreCase: true);

    public void Start() => RunSc("start");

    public void Stop() => RunSc("stop");

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException($"Service '{_serviceName}' did not reach {desiredStatus} within {timeout}.");
            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
    }

    private string RunSc(string command)
    {
        var startInfo = new ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.ArgumentList.Add(command);
        startInfo.ArgumentList.Add(_serviceName);

        using var process = Process.Start(startInfo)!;
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (process.ExitCode != 0)
            throw new InvalidOperationException(stderr.Trim());
        return stdout.Trim();
    }
}
