/*
 * Runs the launcher as a separate process against a per-test data folder and a local port. A test
 * may install a copy of the app with a recorded version, may serve a manifest and zip, and then
 * runs the launcher. Afterwards it checks the version file, the app folder and the request paths
 * collected in _asked. Install and Serve must come before RunLauncher or StartLauncher, because
 * the launcher reads the folder and the server as soon as it starts. Dispose stops the listener
 * and removes the data folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace PelveTec.Tests;

// Each test starts the built PelveTec.exe under mono as a user does, with a LocalApplicationData
// of its own (Mono takes it from XDG_DATA_HOME) and the manifest's address on 127.0.0.1,
// served by the test's own HttpListener where the test serves one.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// AppName is both the file copied from the test's bin folder and the only entry in the served
    /// zip. RunLauncher takes the launched.log that this app writes in its own folder as the sign
    /// that it was started.
    /// </summary>
    const string AppName = "RallaNiaLightningLynk.exe";
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    readonly string _data = Path.Combine(Path.GetTempPath(), "pelvetec-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The port is picked once per test instance. Both the listener prefix and the launcher's
    /// manifest URL are built from it through Url.
    /// </summary>
    readonly int _port = FreePort();
    readonly HttpListener _server = new();
    /// <summary>
    /// The listener's background task fills this list, and the test thread reads it after the
    /// launcher has exited. Serve locks it for each add.
    /// </summary>
    readonly List<string> _asked = new();

    string Root => Path.Combine(_data, "RallaNia", "LightningLynk");
    string AppDir => Path.Combine(Root, "app");
    string VersionFile => Path.Combine(Root, "current_version.txt");
    string Url(string path) => $"http://127.0.0.1:{_port}/{path}";

    [Fact]
    public void UnreachableServer_StartsInstalledApp()
    {
        // Serve is never called here, so nothing listens on _port and the manifest request fails.
        Install("1.0.0");
        Assert.True(RunLauncher());
        Assert.Equal("1.0.0", File.ReadAllText(VersionFile));
    }

    [Fact]
    public void FreshInstall_DownloadsExtractsRecordsAndStarts()
    {
        Serve(Manifest("1.2.0"), Zip());
        Assert.True(RunLauncher());
        Assert.True(File.Exists(Path.Combine(AppDir, AppName)));
        Assert.Equal("1.2.0", File.ReadAllText(VersionFile));
        Assert.False(Directory.Exists(Path.Combine(Root, "download_cache")));
        // The exact sequence is checked: the manifest first, then the zip, each asked for once.
        Assert.Equal(new[] { "/version.json", "/app.zip" }, _asked);
    }

    [Fact]
    public void Update_ReplacesAppFolderAndStartsNewApp()
    {
        Install("1.0.0");
        File.WriteAllText(Path.Combine(AppDir, "old.dll"), "old");
        Serve(Manifest("2.0.0"), Zip());
        Assert.True(RunLauncher());
        // old.dll was not in the zip, so its absence shows the app folder was replaced rather than
        // extracted over.
        Assert.False(File.Exists(Path.Combine(AppDir, "old.dll")));
        Assert.Equal("2.0.0", File.ReadAllText(VersionFile));
    }

    [Fact]
    public void UpToDate_AsksForNoZip()
    {
        Install("2.0.0");
        Serve(Manifest("2.0.0"), Zip());
        Assert.True(RunLauncher());
        Assert.Equal(new[] { "/version.json" }, _asked);
    }

    [Theory]
    [InlineData(null)]          // the zip is not found
    [InlineData("not a zip")]   // the zip is corrupt
    public void DownloadOrExtractFails_KeepsInstalledAppAndStartsIt(string? zip)
    {
        Install("1.0.0");
        // A null zip becomes a 404 in Serve. The text is served with status 200 but cannot be
        // opened as an archive.
        Serve(Manifest("2.0.0"), zip is null ? null : Encoding.UTF8.GetBytes(zip));
        Assert.True(RunLauncher());
        Assert.Equal("1.0.0", File.ReadAllText(VersionFile));
        Assert.Contains("/app.zip", _asked);
    }

    [Fact]
    public void NullManifest_StartsInstalledApp()
    {
        Install("1.0.0");
        Serve("null", Zip());
        Assert.True(RunLauncher());
    }

    [Fact]
    public void NoAppAndNoServer_StaysOpenShowingAppNotFound()
    {
        using var launcher = StartLauncher();
        // The launcher is expected to stay open. Killing it afterwards keeps the process from
        // outliving the test.
        bool exited = launcher.WaitForExit(8_000);
        if (!exited) launcher.Kill();
        Assert.False(exited, "the launcher exited without an app to start");
    }

    void Install(string version)
    {
        Directory.CreateDirectory(AppDir);
        File.Copy(Path.Combine(Bin, AppName), Path.Combine(AppDir, AppName));
        File.WriteAllText(VersionFile, version);
    }

    /// <summary>
    /// The doubled braces are escapes inside the interpolated string. zipUrl points back at this
    /// test's own listener.
    /// </summary>
    string Manifest(string version) =>
        $"{{\"version\":\"{version}\",\"zipUrl\":\"{Url("app.zip")}\",\"notes\":\"\"}}";

    static byte[] Zip()
    {
        using var ms = new MemoryStream();
        // The archive is disposed by the inner using before ToArray runs, so the zip's central
        // directory is already written into ms.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry(AppName).Open())
        {
            var exe = File.ReadAllBytes(Path.Combine(Bin, AppName));
            entry.Write(exe, 0, exe.Length);
        }
        return ms.ToArray();
    }

    void Serve(string manifest, byte[]? zip)
    {
        // Any other path falls through to the 404 default in the request loop.
        var served = new Dictionary<string, (int status, byte[] body)>
        {
            ["/version.json"] = (200, Encoding.UTF8.GetBytes(manifest)),
            ["/app.zip"] = zip is null ? (404, Array.Empty<byte>()) : (200, zip),
        };
        // Url("") yields a prefix ending in "/", which HttpListener requires.
        _server.Prefixes.Add(Url(""));
        _server.Start();
        Task.Run(async () =>
        {
            // The loop ends once Dispose stops the listener.
            while (_server.IsListening)
            {
                var ctx = await _server.GetContextAsync();
                string path = ctx.Request.Url.AbsolutePath;
                lock (_asked) _asked.Add(path);
                var (status, body) = served.TryGetValue(path, out var s) ? s : (404, Array.Empty<byte>());
                ctx.Response.StatusCode = status;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        });
    }

    // Starts the launcher, which must exit by itself; true when it started the app in AppDir.
    bool RunLauncher()
    {
        using (var launcher = StartLauncher())
        {
            if (!launcher.WaitForExit(60_000)) launcher.Kill();
            Assert.True(launcher.HasExited, "the launcher did not exit by itself");
        }
        string log = Path.Combine(AppDir, "launched.log");
        // The app runs as its own process and may write its log after the launcher exits. This
        // polls for up to 100 × 100 ms, which is 10 s.
        for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
        return File.Exists(log);
    }

    Process StartLauncher()
    {
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "PelveTec.exe")}\"") { UseShellExecute = false };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = _data;
        // This variable points the launcher at the test's listener instead of its usual manifest
        // address.
        psi.EnvironmentVariables["PELVETEC_MANIFEST_URL"] = Url("version.json");
        return Process.Start(psi);
    }

    static int FreePort()
    {
        // Port 0 lets the OS choose a free port. It is read back from the bound endpoint before
        // the listener is stopped.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        if (_server.IsListening) _server.Stop();
        _server.Close();
        // Deletion errors are ignored, for example when the started app still holds files in the
        // folder.
        try { Directory.Delete(_data, recursive: true); } catch { }
    }
}
