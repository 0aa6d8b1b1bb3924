/*
 * Each run gets its own sc-state folder, and SC_STATE_DIR points the sc.exe stub there, so service
 * state never leaks between tests. Updater, Sc, State and InstallService all build on Start and
 * Run, and Dispose deletes the folder with everything the processes left in it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace eRechnung_Monitor.Updater.Tests;

// A fresh folder holding a copy of the built Updater, run as a user runs it, with stubs/ first on PATH.
public sealed class UpdaterRun : IDisposable
{
    public const string ServiceName = "eRechnungMonitor";

    /// <summary>
    /// The stubs folder is found once per test process by walking up from the output directory. If
    /// no stubs/sc.exe exists, the type initializer throws.
    /// </summary>
    public static readonly string StubsDir = FindStubs();

    public UpdaterRun()
    {
        Folder = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
        StateDir = Path.Combine(Folder, "sc-state");
        Directory.CreateDirectory(StateDir);
        // Only the files dotnet needs for Updater.dll are copied, so the Updater is always started
        // through dotnet.
        foreach (var file in new[] { "Updater.dll", "Updater.runtimeconfig.json", "Updater.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Folder, file));
    }

    public string Folder { get; }

    public string StateDir { get; }

    public string ServiceDir => Path.Combine(StateDir, ServiceName);

    /// <summary>
    /// Start reads this on every launch, so set it before calling Updater. While it is null,
    /// UPDATE_JSON_URL is inherited from the test process.
    /// </summary>
    public string UpdateJsonUrl { get; set; }

    public (int ExitCode, string Output) Updater(params string[] args) => Run(Start("dotnet", ["Updater.dll", .. args]));

    public (int ExitCode, string Output) Sc(params string[] args) => Run(Start(Path.Combine(StubsDir, "sc.exe"), args));

    public string State() => Sc("query", ServiceName).Output.Trim();

    public void InstallService(string state)
    {
        // sc.exe option names end in '=' and take their value as the next argument. The stub's
        // exit codes are not checked here.
        Sc("create", ServiceName, "binPath=", Path.Combine(Folder, "eRechnung-Monitor.exe"), "start=", "auto");
        if (state == "RUNNING")
            Sc("start", ServiceName);
    }

    public ProcessStartInfo Start(string fileName, params string[] args)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            WorkingDirectory = Folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        startInfo.Environment["PATH"] = StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        startInfo.Environment["SC_STATE_DIR"] = StateDir;
        if (UpdateJsonUrl != null)
            startInfo.Environment["UPDATE_JSON_URL"] = UpdateJsonUrl;
        return startInfo;
    }

    public void Dispose()
    {
        Directory.Delete(Folder, recursive: true);
    }

    public static (int ExitCode, string Output) Run(ProcessStartInfo startInfo)
    {
        using var process = Process.Start(startInfo)!;
        // Reading stderr asynchronously while stdout is read keeps either pipe from filling and
        // stalling the child. The returned output is stdout followed by stderr, not interleaved.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout + stderr.Result);
    }

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "sc.exe")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/sc.exe not found above " + AppContext.BaseDirectory);
        return Path.Combine(dir.FullName, "stubs");
    }
}
