/*
 * Runs the built Updater's service commands in a fresh UpdaterRun folder. Each test checks exit
 * codes, console output and the service state that the sc.exe stub keeps on disk. Tests that need
 * an existing service seed it with InstallService, and state checks read it back through
 * UpdaterRun.State.
 */
using System.IO;
using Xunit;

namespace eRechnung_Monitor.Updater.Tests;

public class ServiceCommandTests
{
    [Fact]
    public void Install_RegistersAutoStartServiceThatUsersMayStartAndStop()
    {
        using var run = new UpdaterRun();

        Assert.Equal(0, run.Updater("install").ExitCode);

        Assert.Equal("STOPPED", run.State());
        // The registration is read back from files in the stub's per-service folder, and the
        // binary path must point at the monitor executable inside the run folder.
        Assert.Equal(Path.Combine(run.Folder, "eRechnung-Monitor.exe"), File.ReadAllText(Path.Combine(run.ServiceDir, "binPath")).Trim());
        Assert.Equal("auto", File.ReadAllText(Path.Combine(run.ServiceDir, "start")).Trim());
        // In SDDL this ACE allows built-in users (BU) to query configuration (CC) and status (LC)
        // and to start (RP) and stop (WP) the service.
        Assert.Contains("(A;;CCLCRPWP;;;BU)", File.ReadAllText(Path.Combine(run.ServiceDir, "sddl")));
    }

    [Fact]
    public void Uninstall_StopsAndRemovesRunningService()
    {
        using var run = new UpdaterRun();
        run.InstallService("RUNNING");

        var (exitCode, output) = run.Updater("uninstall");

        Assert.Equal(0, exitCode);
        Assert.Contains("Service stopped.", output);
        Assert.False(Directory.Exists(run.ServiceDir));
    }

    [Fact]
    public void Start_RunsStoppedService_AndFailsWhenNotInstalled()
    {
        using var run = new UpdaterRun();
        Assert.Equal(1, run.Updater("start").ExitCode);
        // The same command, run as the unprivileged nobody user, must also exit with 1; the
        // WindowsIdentity stub treats that user as not Administrator.
        Assert.Equal(1, UpdaterRun.Run(run.Start("setpriv", "--reuid=nobody", "--regid=nogroup", "--clear-groups", "dotnet", "Updater.dll", "start")).ExitCode);

        run.InstallService("STOPPED");
        Assert.Equal(0, run.Updater("start").ExitCode);
        Assert.Equal("RUNNING", run.State());
    }

    [Fact]
    public void Stop_StopsRunningService()
    {
        using var run = new UpdaterRun();
        run.InstallService("RUNNING");

        Assert.Equal(0, run.Updater("stop").ExitCode);
        Assert.Equal("STOPPED", run.State());
    }

    [Fact]
    public void NoArgument_StartsStoppedService_OrPrintsUsageWithoutMonitor()
    {
        using var run = new UpdaterRun();
        run.InstallService("STOPPED");

        var (exitCode, output) = run.Updater();
        Assert.Equal(1, exitCode);
        Assert.Contains("Usage:", output);
        Assert.Equal("STOPPED", run.State());

        // Once an empty file exists at the monitor's path, the call without arguments starts the
        // stopped service instead of printing usage.
        File.WriteAllText(Path.Combine(run.Folder, "eRechnung-Monitor.exe"), "");
        Assert.Equal(0, run.Updater().ExitCode);
        Assert.Equal("RUNNING", run.State());
    }

    [Fact]
    public void UnknownCommand_PrintsUsage()
    {
        using var run = new UpdaterRun();

        var (exitCode, output) = run.Updater("frobnicate");

        Assert.Equal(1, exitCode);
        Assert.Contains("Usage:", output);
    }
}
