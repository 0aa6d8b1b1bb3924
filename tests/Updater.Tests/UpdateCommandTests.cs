/*
 * Tests the Updater's download and --apply commands in throwaway folders. The download test packs
 * a zip, serves it with the update-server stub on a free loopback port, and points the Updater at
 * JSON manifests through UpdateJsonUrl. The apply test hand-builds an update folder next to a
 * running stub service.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace eRechnung_Monitor.Updater.Tests;

public class UpdateCommandTests
{
    [Fact]
    public void Download_ExtractsUpdateAndCreatesDoUpdate_SkippingConfigAndClimbingEntries()
    {
        using var run = new UpdaterRun();
        var published = Path.Combine(run.Folder, "published", "eRechnungMonitor");
        Directory.CreateDirectory(published);
        // Three entries must be installed, config.json must never be unpacked, and one entry's
        // path climbs out of the extraction folder.
        using (var zip = ZipFile.Open(Path.Combine(published, "eRechnungMonitor.zip"), ZipArchiveMode.Create))
        {
            foreach (var (name, content) in new[]
            {
                ("eRechnung-Monitor.exe", "monitor v2"), ("Updater.exe", "updater v2"), ("wwwroot/index.html", "page v2"),
                ("config.json", "{}"), ("../escape.txt", "climbed out"),
            })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }

        var server = StartUpdateServer(run, Path.Combine(run.Folder, "published"), out var port);
        try
        {
            var baseUrl = $"http://127.0.0.1:{port}/eRechnungMonitor/";
            // The manifest names the zip on the same server; the doubled braces are literal braces
            // in the interpolated string.
            File.WriteAllText(Path.Combine(published, "eRechnungMonitor.json"), $"{{\"version\":\"2.0\",\"downloadUrl\":\"{baseUrl}eRechnungMonitor.zip\"}}");
            File.WriteAllText(Path.Combine(published, "noDownloadUrl.json"), "{\"version\":\"2.0\"}");
            File.WriteAllText(Path.Combine(published, "plainHttp.json"), "{\"downloadUrl\":\"http://update.example/eRechnungMonitor.zip\"}");

            run.UpdateJsonUrl = baseUrl + "eRechnungMonitor.json";
            Assert.Equal(0, run.Updater("download").ExitCode);

            var update = Path.Combine(run.Folder, "update");
            Assert.Equal("monitor v2", File.ReadAllText(Path.Combine(update, "eRechnung-Monitor.exe")));
            Assert.Equal("page v2", File.ReadAllText(Path.Combine(update, "wwwroot", "index.html")));
            Assert.True(File.Exists(Path.Combine(update, "eRechnungMonitor.zip")));
            // The search covers the whole run folder, so config.json may not appear in update/
            // either. If ../ were honoured, escape.txt would land in the run folder itself.
            Assert.Empty(Directory.GetFiles(run.Folder, "config.json", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(run.Folder, "escape.txt", SearchOption.AllDirectories));
            // The Updater.exe entry's contents end up in the run folder under two names,
            // doUpdate.exe and setup.exe.
            Assert.Equal("updater v2", File.ReadAllText(Path.Combine(run.Folder, "doUpdate.exe")));
            Assert.Equal("updater v2", File.ReadAllText(Path.Combine(run.Folder, "setup.exe")));

            run.UpdateJsonUrl = baseUrl + "noDownloadUrl.json";
            Assert.Equal(1, run.Updater("download").ExitCode);

            run.UpdateJsonUrl = baseUrl + "plainHttp.json";
            var (exitCode, output) = run.Updater("download");
            Assert.Equal(1, exitCode);
            // The first manifest was plain HTTP too, but on 127.0.0.1. This one names another
            // host, and the Updater must refuse it before printing the download message.
            Assert.DoesNotContain("Downloading update package", output);
        }
        finally
        {
            // This runs even when an assertion fails and takes child processes down too.
            // Afterwards the manifest URL is unreachable, so the last download must fail.
            server.Kill(entireProcessTree: true);
            server.WaitForExit();
        }

        Assert.Equal(1, run.Updater("download").ExitCode);
    }

    [Fact]
    public void Apply_CopiesUpdateKeepingConfigAndRestartsService()
    {
        using var run = new UpdaterRun();
        run.InstallService("RUNNING");
        File.WriteAllText(Path.Combine(run.Folder, "config.json"), "mine");

        Assert.Equal(1, run.Updater("--apply").ExitCode);

        var update = Path.Combine(run.Folder, "update");
        Directory.CreateDirectory(Path.Combine(update, "wwwroot"));
        File.WriteAllText(Path.Combine(update, "eRechnung-Monitor.exe"), "monitor v2");
        File.WriteAllText(Path.Combine(update, "wwwroot", "index.html"), "page v2");
        File.WriteAllText(Path.Combine(update, "config.json"), "theirs");
        File.WriteAllText(Path.Combine(update, "eRechnungMonitor.zip"), "zip");

        Assert.Equal(0, run.Updater("--apply").ExitCode);

        Assert.Equal("monitor v2", File.ReadAllText(Path.Combine(run.Folder, "eRechnung-Monitor.exe")));
        Assert.Equal("page v2", File.ReadAllText(Path.Combine(run.Folder, "wwwroot", "index.html")));
        // The update's config.json is skipped, so the local one stays, and the downloaded zip is
        // not copied into the install folder.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(run.Folder, "config.json")));
        Assert.False(File.Exists(Path.Combine(run.Folder, "eRechnungMonitor.zip")));
        Assert.Equal("RUNNING", run.State());

        // A file named logs in the update collides with the existing logs directory, so apply
        // exits with 1, and the service still ends up running.
        File.WriteAllText(Path.Combine(update, "logs"), "file in the way");
        Directory.CreateDirectory(Path.Combine(run.Folder, "logs"));
        Assert.Equal(1, run.Updater("--apply").ExitCode);
        Assert.Equal("RUNNING", run.State());
    }

    private static Process StartUpdateServer(UpdaterRun run, string folder, out int port)
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and released for the
        // server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var server = Process.Start(run.Start(Path.Combine(UpdaterRun.StubsDir, "update-server"), folder, port.ToString()))!;
        // Draining the redirected output in the background keeps the server from blocking on a
        // full pipe.
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        // Retries every 100 ms. When attempt reaches 100, the filter stops matching and the
        // SocketException escapes, after about ten seconds.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return server;
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }
}
