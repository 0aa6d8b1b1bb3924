/*
 * Command-line helper that installs, updates and controls the Windows service named in
 * ServiceName. Main sets up update.log next to the executable, then passes the first argument to
 * one handler and returns that handler's int as the process exit code. Updating takes two runs:
 * download fetches a JSON descriptor, saves the package ZIP under an update subfolder, extracts it
 * there, and writes doUpdate.exe and setup.exe. --apply then stops the service, waits for its
 * process to exit, copies the staged files over the base folder and restarts the service. The only
 * shared state is the log path, and every handler reports through Log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;

namespace eRechnung_Monitor.Updater;

internal static class Program
{
    /// <summary>
    /// Used both in sc.exe arguments and with ServiceController, so it must match the name the
    /// service was registered under.
    /// </summary>
    private const string ServiceName = "eRechnungMonitor";
    /// <summary>
    /// Read once when the type is initialized. The environment variable, when set, replaces the
    /// built-in descriptor location.
    /// </summary>
    private static readonly string UpdateJsonUrl = Environment.GetEnvironmentVariable("UPDATE_JSON_URL") ?? "https://update.example/eRechnungMonitor/eRechnungMonitor.json";
    /// <summary>
    /// Exit code that sc.exe create returns when the service is already registered. RunInstall
    /// treats it as a warning, not a failure.
    /// </summary>
    private const int ScErrorServiceExists = 1073;
    /// <summary>
    /// Empty until Main sets it. A Log call made before that fails its file write silently and
    /// writes only to the console.
    /// </summary>
    private static string _logFile = "";

    /// <summary>
    /// Property names are lower-case to match the JSON keys, because JsonSerializer matches names
    /// case-sensitively by default. Only downloadUrl is read here.
    /// </summary>
    private class UpdateJson
    {
        public string version { get; set; } = "";
        public string downloadUrl { get; set; } = "";
        public string updaterUrl { get; set; } = "";
        public string changelog { get; set; } = "";
    }

    /// <summary>
    /// With no arguments the service status check runs. Commands are lower-cased first, so
    /// "INSTALL" works, while "--apply" still needs its dashes.
    /// </summary>
    static int Main(string[] args)
    {
        // Normalize baseDir (remove trailing separator so Path.Combine works)
        string baseDir = AppContext.BaseDirectory;
        // Trims the trailing separator from AppContext.BaseDirectory, so "C:\app\" becomes
        // "C:\app".
        if (baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            baseDir = baseDir.TrimEnd(Path.DirectorySeparatorChar);
        
        _logFile = Path.Combine(baseDir, "update.log");
        // Deleting the old log means update.log holds only the current run. If deletion fails, for
        // example because the file is locked, new lines are appended to it.
        try
        {
            if (File.Exists(_logFile))
                File.Delete(_logFile);
        }
        catch { }
            
        Log("=========================================");
        Log("Starting eRechnungMonitor Updater v" + typeof(Program).Assembly.GetName().Version);
        Log("=========================================");
        // The path is built from the fixed name Updater.exe, not read from the running process, so
        // it shows that name even when run as doUpdate.exe.
        Log("Executable: " + Path.Combine(baseDir, "Updater.exe"));

        if (args.Length == 0)
            return RunDefault(baseDir, baseDir);

        string command = args[0].ToLowerInvariant();

        switch (command)
        {
            case "install":
                return RunInstall(baseDir);

            case "uninstall":
                return RunUninstall();

            case "download":
                return RunDownload(baseDir);

            case "--apply":
                return RunApply(baseDir);

            case "start":
                return RunStart();

            case "stop":
                return RunStop();

            default:
                Log("Error: Unknown command '" + args[0] + "'.");
                PrintUsage();
                return 1;
        }
    }

    /// <summary>
    /// Returns 0 only if the descriptor fetch, the download and the extraction all succeed. Every
    /// failure is logged and returns 1. Both HTTP calls block on .Result, so errors arrive wrapped
    /// and are caught by the general catch clauses.
    /// </summary>
    private static int RunDownload(string sourceDir)
    {
        Log("Command: DOWNLOAD");

        var httpClient = new HttpClient();
        // The 30 s limit covers each whole request, including the full ZIP download.
        httpClient.Timeout = TimeSpan.FromSeconds(30);

        Log("Fetching update information from server...");
        string jsonContent;
        try
        {
            jsonContent = httpClient.GetStringAsync(UpdateJsonUrl).Result;
        }
        catch (Exception ex)
        {
            Log("Error: Cannot fetch update info from " + UpdateJsonUrl);
            Log(ex.Message);
            return 1;
        }

        UpdateJson updateInfo;
        try
        {
            // A body of JSON null deserializes to null, and malformed JSON is mapped to null, so
            // both reach the same "invalid" error below.
            updateInfo = JsonSerializer.Deserialize<UpdateJson>(jsonContent);
        }
        catch (JsonException)
        {
            updateInfo = null;
        }
        if (updateInfo == null || string.IsNullOrEmpty(updateInfo.downloadUrl))
        {
            Log("Error: Invalid update information from server.");
            return 1;
        }

        Log("Download URL: " + updateInfo.downloadUrl);

        var updateDir = Path.Combine(sourceDir, "update");
        Directory.CreateDirectory(updateDir);

        // Extract filename from the download URL
        var urlUri = new Uri(updateInfo.downloadUrl);
        // LocalPath leaves out the query, so ".../pkg.zip?x=1" gives "pkg.zip". A URL that ends in
        // "/" gives an empty name.
        var zipFileName = Path.GetFileName(urlUri.LocalPath);
        if (string.IsNullOrEmpty(zipFileName))
        {
            Log("Error: Cannot determine ZIP filename from download URL.");
            return 1;
        }

        // Plain http is accepted only when the host is a loopback address.
        if (urlUri.Scheme != Uri.UriSchemeHttps && !urlUri.IsLoopback)
        {
            Log("Error: Download URL must use https.");
            return 1;
        }

        var zipPath = Path.Combine(updateDir, zipFileName);

        // Download
        Log("Downloading update package to " + zipPath + "...");
        try
        {
            var fileBytes = httpClient.GetByteArrayAsync(updateInfo.downloadUrl).Result;
            // The whole package is held in memory and then written, replacing any file with the
            // same name in update.
            File.WriteAllBytes(zipPath, fileBytes);
        }
        catch (Exception ex)
        {
            Log("Error: Download failed - " + ex.Message);
            // Removes a partly written file so it is not picked up by a later run.
            if (File.Exists(zipPath))
                File.Delete(zipPath);
            return 1;
        }

        // Integer division rounds down, so 1500 bytes is shown as 1 KB.
        Log($"Download complete: {zipFileName} ({new FileInfo(zipPath).Length / 1024} KB)");

        // Extract ZIP, skipping blacklisted files such as config.json and scanlog.json
        Log("Extracting update package to ./update/...");
        // Matched by file name alone, in any folder of the archive. This list is longer than the
        // one in RunApply.
        var blacklist = new[] { "config.json", "scanlog.json", "appsettings.Development.json", "update.log" };

        try
        {
            var updateRoot = Path.GetFullPath(updateDir);
            if (!updateRoot.EndsWith(Path.DirectorySeparatorChar))
                updateRoot += Path.DirectorySeparatorChar;

            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Read);
            foreach (var entry in zip.Entries)
            {
                // Directory entries end with "/" and produce no file. Their folders are created on
                // demand below.
                if (entry.FullName.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                    continue;

                var fileName = Path.GetFileName(entry.Name);
                if (blacklist.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                {
                    Log("Skipped (Blacklist): " + fileName);
                    continue;
                }

                // Entries that contain ".." resolve outside the folder. For example, "../x.dll"
                // resolves to the base folder and fails the prefix test.
                var destinationPath = Path.GetFullPath(Path.Combine(updateDir, entry.FullName));
                if (!destinationPath.StartsWith(updateRoot, StringComparison.OrdinalIgnoreCase))
                {
                    Log("Skipped (outside update directory): " + entry.FullName);
                    continue;
                }

                var destinationDir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                entry.ExtractToFile(destinationPath, overwrite: true);
            }

            // Copy Updater.exe from update/ to main directory as doUpdate.exe and setup.exe
            var updaterEntry = zip.Entries.FirstOrDefault(e => e.Name.Equals("Updater.exe", StringComparison.OrdinalIgnoreCase));
            if (updaterEntry != null)
            {
                var doUpdatePath = Path.Combine(sourceDir, "doUpdate.exe");
                // The copy goes under a new name next to the running executable, whose own file
                // this step does not overwrite.
                updaterEntry.ExtractToFile(doUpdatePath, overwrite: true);
                Log("Copied Updater.exe as doUpdate.exe to " + doUpdatePath);

                var setupPath = Path.Combine(sourceDir, "setup.exe");
                File.Copy(doUpdatePath, setupPath, overwrite: true);
                Log("Copied doUpdate.exe as setup.exe to " + setupPath);
            }

            Log("Extraction complete.");
        }
        catch (Exception ex)
        {
            Log("Error: Extraction failed - " + ex.Message);
            return 1;
        }

        Log("=========================================");
        Log("Download and extraction completed!");
        Log("ZIP: " + zipPath);
        Log("doUpdate.exe: " + Path.Combine(sourceDir, "doUpdate.exe"));
        Log("=========================================");

        return 0;
    }

    /// <summary>
    /// Requires an update folder left by a download run. It does no administrator check, so the
    /// sc.exe stop and start calls depend on the service's permissions.
    /// </summary>
    private static int RunApply(string sourceDir)
    {
        Log("Command: APPLY");

        var updateDir = Path.Combine(sourceDir, "update");
        if (!Directory.Exists(updateDir))
        {
            Log("Error: Update directory not found at " + updateDir);
            Log("Please run 'Updater.exe download' first.");
            return 1;
        }

        Log("Update directory: " + updateDir);
        Log("Target directory: " + sourceDir);

        // 1. Stop Service
        Log("Stopping service via sc.exe...");
        // The exit code is ignored, so the method goes on even if the service was not running or
        // is not installed.
        RunScCommand($"stop {ServiceName}");

        Log("Waiting for service process to terminate...");
        // Polls at most 15 times with 1 s pauses. If the process is still present after about 15
        // s, copying goes ahead anyway.
        for (int i = 0; i < 15; i++)
        {
            // The name is given without ".exe". Every process with that name counts. The handles
            // are disposed on each pass.
            var processes = Process.GetProcessesByName("eRechnung-Monitor");
            foreach (var process in processes)
                process.Dispose();
            if (processes.Length == 0)
            {
                Log("Service process terminated.");
                break;
            }
            Thread.Sleep(1000);
        }

        // 2. Copy files from update/ to target dir, blacklisting config.json and scanlog.json
        Log("Copying update files...");
        var blacklist = new[] { "config.json", "scanlog.json" };

        try
        {
            // Includes subfolders. The relative path keeps the folder layout when files are copied
            // to the target.
            var files = Directory.GetFiles(updateDir, "*.*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var relativePath = Path.GetRelativePath(updateDir, file);
                var fileName = Path.GetFileName(file);

                if (blacklist.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                {
                    Log("Skipped (Blacklist): " + fileName);
                    continue;
                }

                // Skip .zip files in update folder (like the downloaded ZIP that was extracted inside it if any)
                if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    Log("Skipped (ZIP): " + fileName);
                    continue;
                }

                // Existing files that are absent from the update stay in place. The update folder
                // is not emptied, so a later apply copies its files again.
                var destPath = Path.Combine(sourceDir, relativePath);
                var destDir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Copying stops at the first failing file, and files already copied stay replaced.
                File.Copy(file, destPath, overwrite: true);
                Log("Copied: " + relativePath);
            }
        }
        catch (Exception ex)
        {
            Log("Error: File copy failed - " + ex.Message);
            // Tries to restart the service so it is not left stopped after a failed copy. The
            // result of this start is ignored.
            RunScCommand($"start {ServiceName}");
            return 1;
        }

        Log("Files copied successfully.");

        // 3. Start Service
        Log("Starting service via sc.exe...");
        // ServiceController is tried only when sc.exe reports an error. If the service is already
        // running, that path starts nothing and counts as success.
        if (RunScCommand($"start {ServiceName}") != 0)
        {
            Log("Service start command returned error. Attempting via ServiceController...");
            try
            {
                using var sc = new ServiceController(ServiceName);
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                    // WaitForStatus throws after 30 s without reaching Running. The exception is
                    // caught below and the method returns 1.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception ex)
            {
                Log("ServiceController start failed: " + ex.Message);
                return 1;
            }
        }

        Log("=========================================");
        Log("Update applied successfully!");
        Log("=========================================");

        return 0;
    }

    /// <summary>
    /// Main passes the base folder for both parameters, and only targetDir is read. Once the
    /// executable is found, the method returns 0 even when the service is missing or fails to
    /// start.
    /// </summary>
    private static int RunDefault(string sourceDir, string targetDir)
    {
        Log("Command: DEFAULT (check service status)");

        var executablePath = Path.Combine(targetDir, "eRechnung-Monitor.exe");
        if (!File.Exists(executablePath))
        {
            Log("Error: eRechnung-Monitor.exe not found in " + targetDir);
            PrintUsage();
            return 1;
        }

        Log("Found eRechnung-Monitor.exe at " + executablePath);

        // Check and start service if stopped
        try
        {
            using var sc = new ServiceController(ServiceName);
            Log($"Service status: {sc.Status}");

            // Pending states are only logged, and no action is taken for them.
            if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.Paused)
            {
                Log("Starting service...");
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                Log("Service started successfully.");
            }
            else if (sc.Status == ServiceControllerStatus.Running)
            {
                Log("Service is already running.");
            }
        }
        catch (Exception ex)
        {
            Log("Service not found or error: " + ex.Message);
            Log("Please run 'Updater.exe install' first (requires admin).");
        }

        return 0;
    }

    private static int RunInstall(string installPath)
    {
        Log("Command: INSTALL");

        if (!IsAdministrator())
        {
            Log("Error: Administrator rights required for install.");
            Log("Please run this command from an elevated Command Prompt or PowerShell.");
            return 1;
        }

        Log("Install path: " + installPath);

        Log("Registering Windows service...");
        // Quoted so that an install path with spaces reaches sc.exe as one binPath value.
        var binPath = $"\"{Path.Combine(installPath, "eRechnung-Monitor.exe")}\"";
        // sc.exe requires the space after "binPath=" and "start=". "start= auto" makes the service
        // start automatically.
        var exitCode = RunScCommand($"create {ServiceName} binPath= {binPath} start= auto");

        if (exitCode == ScErrorServiceExists) {
            Log("Warning: Service 'eRechnungMonitor' already exists.");
        } else if (exitCode != 0) {
            Log($"Error: Failed to register Windows service (exit code: {exitCode}).");
            return 1;
        }

        Log("Setting service permissions (allowing standard users to start/stop)...");
        // Grant non-elevated users (BU) rights to start, stop, query, and read config
        RunScCommand($"sdset {ServiceName} \"D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCRPWP;;;BU)\"");

        Log("=========================================");
        Log("Installation completed successfully!");
        Log("=========================================");

        return 0;
    }

    /// <summary>
    /// After the administrator check, the method always returns 0, even if stopping or deleting the
    /// service fails.
    /// </summary>
    private static int RunUninstall()
    {
        Log("Command: UNINSTALL");

        if (!IsAdministrator())
        {
            Log("Error: Administrator rights required for uninstall.");
            Log("Please run this command from an elevated Command Prompt or PowerShell.");
            return 1;
        }

        Log("Stopping service...");
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.Paused)
            {
                sc.Stop();
                // A 60 s timeout throws and is caught below. Deletion is still attempted
                // afterwards.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
            }
            Log("Service stopped.");
        }
        catch (Exception ex)
        {
            Log("Service stop failed (may not be installed): " + ex.Message);
        }

        Log("Removing Windows service...");
        if (RunScCommand($"delete {ServiceName}") != 0)
        {
            Log("Warning: sc.exe delete returned non-zero. Service may already be removed.");
        }

        Log("=========================================");
        Log("Uninstall completed successfully!");
        // The folder shown is built from Program Files, not from the folder this program runs in.
        Log("Installation folder remains: " + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\eRechnungMonitor");
        Log("=========================================");

        return 0;
    }

    /// <summary>
    /// Written through Log, so the usage text also goes into update.log.
    /// </summary>
    private static void PrintUsage()
    {
        Log("Usage:");
        Log("  Updater.exe install                          - Windows Service registrieren (Admin)");
        Log("  Updater.exe uninstall                        - Windows Service löschen (Admin)");
        Log("  Updater.exe download                         - Update ZIP herunterladen, entpacken und doUpdate.exe erstellen");
        Log("  Updater.exe --apply                          - Update anwenden (Service stoppen, Dateien kopieren, starten)");
        Log("  Updater.exe start                            - Windows Service starten");
        Log("  Updater.exe stop                             - Windows Service stoppen");
        Log("  Updater.exe                                  - Service starten/stoppen");
    }

    /// <summary>
    /// Any status other than Running, including paused or pending, leads to a Start call. Start
    /// exceptions and a 30 s timeout both return 1.
    /// </summary>
    private static int RunStart()
    {
        Log("Command: START");
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status == ServiceControllerStatus.Running)
            {
                Log("Service is already running.");
                return 0;
            }

            Log("Starting service...");
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            Log("Service started successfully.");
        }
        catch (Exception ex)
        {
            Log("Error: Failed to start service - " + ex.Message);
            return 1;
        }
        return 0;
    }

    private static int RunStop()
    {
        Log("Command: STOP");
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Paused is treated as already stopped and returns 0 without a stop request.
            if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.Paused)
            {
                Log("Service is already stopped.");
                return 0;
            }

            Log("Stopping service...");
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
            Log("Service stopped successfully.");
        }
        catch (Exception ex)
        {
            Log("Error: Failed to stop service - " + ex.Message);
            return 1;
        }
        return 0;
    }

    private static bool IsAdministrator()
    {
        // Under UAC, a non-elevated token holds the Administrators group for deny-only use, so
        // this check is true only in an elevated process.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Returns sc.exe's own exit code, or 1 when the process could not be started or threw. Callers
    /// cannot tell that 1 apart from an sc.exe exit code of 1.
    /// </summary>
    private static int RunScCommand(string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });

            if (process == null)
            {
                Log("Error: Failed to start sc.exe process.");
                return 1;
            }

            // Both streams are read to the end before waiting, so the process has finished and
            // ExitCode is set before it is read.
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();

            // On failure only stderr is logged. On success only stdout is logged.
            if (process.ExitCode != 0)
            {
                Log($"sc.exe '{arguments}' failed (exit code: {process.ExitCode})");
                if (!string.IsNullOrEmpty(stderr))
                    Log("  stderr: " + stderr.Trim());
            }
            else if (!string.IsNullOrEmpty(stdout))
            {
                Log("sc.exe: " + stdout.Trim());
            }

            return process.ExitCode;
        }
        catch (Exception ex)
        {
            Log("Error running sc.exe: " + ex.Message);
            return 1;
        }
    }

    private static void Log(string message)
    {
        // Uses local time without a date, so lines from runs on different days are not told apart.
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
        Console.WriteLine(line);
        try
        {
            // File errors are swallowed so that logging never stops a command. The console copy is
            // always written.
            File.AppendAllText(_logFile, line + Environment.NewLine);
        }
        catch { }
    }
}
