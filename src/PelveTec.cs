/*
 * A borderless splash window reads the version recorded in a local text file and compares it with
 * a JSON manifest fetched over HTTP. When the two differ, or the app executable is missing, it
 * downloads a zip package, unpacks it, and then starts that executable and exits. LauncherForm
 * runs the sequence from its Load event and repaints its status lines and progress bar after each
 * change, while a timer moves a glow along the filled part of the bar. UpdateManager keeps the
 * install paths under local application data and one shared HttpClient, and its steps run in
 * order: fetch the manifest, download into the cache, extract, write the version file, clear the
 * cache. Each failure path in the sequence still ends by calling Launch.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelveTec;

public sealed class LauncherForm : Form
{
    // ── Layout ──────────────────────────────────────────────
    private const int W       = 700;
    private const int H       = 380;
    /// <summary>
    /// The bar's top sits at H - BarBottom - BarH = 380 - 48 - 8 = 324, and the status lines at
    /// y=286 and y=304 lie above it, inside the 116-pixel overlay that starts at y=264.
    /// </summary>
    private const int BarLeft = 40;
    private const int BarBottom = 48;
    private const int BarH = 8;
    private const int StatusY = 286;

    // ── Colours ──────────────────────────────────────────────
    private static readonly Color Cyan = Color.FromArgb(0, 229, 255);
    private static readonly Color CyanDim = Color.FromArgb(0, 120, 160);
    private static readonly Color CyanGlow = Color.FromArgb(80, 229, 255);
    private static readonly Color TrackColor = Color.FromArgb(10, 30, 40);
    /// <summary>
    /// An alpha of 180 lets the splash image show through the bottom overlay.
    /// </summary>
    private static readonly Color OverlayBg = Color.FromArgb(180, 8, 12, 22);
    private static readonly Color TextPrimary = Color.FromArgb(200, 240, 255);
    private static readonly Color TextDim = Color.FromArgb(80, 160, 200);
    private static readonly Color ErrorRed = Color.FromArgb(255, 60, 60);

    // ── Fonts ────────────────────────────────────────────────
    private static readonly Font FontStatus = new("Consolas", 9f);
    private static readonly Font FontVersion = new("Consolas", 8f);
    private static readonly Font FontTitle = new("Segoe UI", 9.5f, FontStyle.Bold);

    // ── State ────────────────────────────────────────────────
    private Image? _splash;
    /// <summary>
    /// Callers set values between 0 and 1, and OnPaint clamps any value outside that range before
    /// it sizes the fill.
    /// </summary>
    private float _progress = 0f;       // 0..1
    /// <summary>
    /// The glow position is a fraction of the filled width, kept in [0, 1) by the timer's modulo.
    /// </summary>
    private float _glowOffset = 0f;     // animated glow position
    private bool _hasError = false;
    /// <summary>
    /// The constructor assigns this field, so the null-forgiving initial value is never read.
    /// </summary>
    private System.Windows.Forms.Timer _glowTimer = null!;
    private string _statusLine1 = "Initializing...";
    private string _statusLine2 = "";
    private string _installedVer = "";
    private string _remoteVer = "";

    public LauncherForm()
    {
        // Borderless window
        FormBorderStyle = FormBorderStyle.None;
        Size = new Size(W, H);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(11, 14, 23);
        DoubleBuffered = true;

        // Load splash image from embedded resource
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // If no resource with this name exists, the stream is null, _splash stays null and OnPaint
        // clears to the background colour. GDI+ needs the source stream to stay open while the
        // image is in use, and it is left undisposed here.
        var stream = assembly.GetManifestResourceStream("PelveTec.splash.png");
        if (stream != null)
        {
            _splash = Image.FromStream(stream);
        }
        // Glow animation timer (~60fps)
        _glowTimer = new System.Windows.Forms.Timer { Interval = 16 };
        _glowTimer.Tick += (_, _) =>
        {
            // Each nominal 16 ms tick adds 0.012, so one sweep takes about 83 ticks, roughly 1.3
            // s, before the modulo wraps it back to 0.
            _glowOffset = (_glowOffset + 0.012f) % 1f;
            Invalidate();
        };
        _glowTimer.Start();

        // The sequence starts on Load, so it begins on the UI thread and its awaits resume there
        // while the form stays responsive.
        Load += async (_, _) => await RunLaunchSequenceAsync();
    }

    // ── Paint ────────────────────────────────────────────────
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Splash image
        if (_splash is not null)
            g.DrawImage(_splash, 0, 0, W, H);
        else
            g.Clear(Color.FromArgb(11, 14, 23));

        // Bottom overlay height
        int overlayH = 116;

        // Bottom overlay
        using (var overlayBrush = new SolidBrush(OverlayBg))
            g.FillRectangle(overlayBrush, 0, H - overlayH, W, overlayH);

        // This faint hairline marks the top edge of the overlay at y=264.
        using (var edgePen = new Pen(Color.FromArgb(60, 0, 229, 255), 1f))
            g.DrawLine(edgePen, 0, H - overlayH, W, H - overlayH);
        // Brand + version labels (top-left)
        using (var titleBrush = new SolidBrush(Color.FromArgb(200, Cyan)))
            g.DrawString("RallaNia  LightningLynk", FontTitle, titleBrush, new PointF(14, 12));

        // The version label stays hidden until the installed version has been read from the
        // version file and found non-empty.
        string vText = _installedVer.Length > 0 ? $"v{_installedVer}" : "";
        if (vText.Length > 0)
            using (var vBrush = new SolidBrush(Color.FromArgb(140, CyanDim)))
                g.DrawString(vText, FontVersion, vBrush, new PointF(14, 32));

        // Status text
        using var statusBrush = new SolidBrush(_hasError ? ErrorRed : TextPrimary);
        g.DrawString(_statusLine1, FontStatus, statusBrush, new PointF(BarLeft, StatusY));
        if (_statusLine2.Length > 0)
        {
            using var sub = new SolidBrush(TextDim);
            g.DrawString(_statusLine2, FontStatus, sub, new PointF(BarLeft, StatusY + 18));
        }

        // Progress bar track
        int barY = H - BarBottom - BarH;
        int barW = W - 2 * BarLeft;
        // The fill width is the clamped fraction of the 620-pixel track; for example, progress 0.5
        // gives 310 pixels.
        int filled = (int)(barW * Math.Max(0f, Math.Min(_progress, 1f)));

        using (var trackBrush = new SolidBrush(TrackColor))
            g.FillRectangle(trackBrush, BarLeft, barY, barW, BarH);

        using var trackBorder = new Pen(Color.FromArgb(40, 0, 180, 220), 1f);
        g.DrawRectangle(trackBorder, BarLeft, barY, barW, BarH);

        if (filled > 0)
        {
            // Gradient fill
            using var fillBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(BarLeft, barY, Math.Max(1, filled), BarH),
                Color.FromArgb(0, 150, 180),
                Cyan,
                System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
            g.FillRectangle(fillBrush, BarLeft, barY, filled, BarH);

            // Glow sweep
            float sweepX = BarLeft + filled * _glowOffset;
            // The glow centre moves from the bar's left end toward the fill's leading edge; with
            // filled=310 and offset 0.5 it sits at x = 40 + 155 = 195.
            int glowW = 60;
            int glowH = 14;
            var glowRect = new RectangleF(sweepX - glowW / 2f, barY - 3, glowW, glowH);

            // The four points form a diamond around the glow rectangle, and the colour fades from
            // a mostly opaque centre to fully transparent corners.
            using var glowBrush = new System.Drawing.Drawing2D.PathGradientBrush(
                new PointF[]
                {
                    new PointF(glowRect.Left,    glowRect.Top + glowH / 2f),
                    new PointF(glowRect.Right,   glowRect.Top + glowH / 2f),
                    new PointF(glowRect.Left + glowW / 2f, glowRect.Top),
                    new PointF(glowRect.Left + glowW / 2f, glowRect.Bottom),
                })
            {
                CenterColor = Color.FromArgb(200, CyanGlow),
                SurroundColors = new[]
                {
                    Color.FromArgb(0, CyanGlow),
                    Color.FromArgb(0, CyanGlow),
                    Color.FromArgb(0, CyanGlow),
                    Color.FromArgb(0, CyanGlow),
                }
            };

            // Clip glow to the filled part of the bar
            var currentClip = g.Clip;
            // The clip holds the glow within the filled part of the bar. The rectangle spans
            // barY-4 to barY+12 and covers the glow's barY-3 to barY+11. The old clip is put back
            // so the edge and corner lines draw unclipped.
            g.SetClip(new Rectangle(BarLeft, barY - 4, filled, 16));
            g.FillRectangle(glowBrush, glowRect);
            g.Clip = currentClip;

            // Leading edge of the fill
            using var edgePen = new Pen(Color.FromArgb(220, Cyan), 1f);
            // A brighter vertical line marks the leading edge at x = BarLeft + filled.
            g.DrawLine(edgePen, BarLeft + filled, barY, BarLeft + filled, barY + BarH - 1);
        }


        // Corner decoration lines
        using var cornerPen = new Pen(Color.FromArgb(80, Cyan), 1f);
        g.DrawLine(cornerPen, W - 40, H - 14, W - 10, H - 14);
        g.DrawLine(cornerPen, W - 25, H - 20, W - 10, H - 20);
    }

    // ── Launch sequence ───────────────────────────────────────
    private async Task RunLaunchSequenceAsync()
    {
        try
        {
            // This value is an empty string when the version file is missing or unreadable, and an
            // empty string never equals a manifest version, so an update follows.
            _installedVer = UpdateManager.GetInstalledVersion();
            SetStatus("Checking for updates...");
            // The short pause keeps the status text visible before the network call.
            await Task.Delay(400);

            VersionManifest? manifest;
            try
            {
                manifest = await UpdateManager.FetchManifestAsync();
            }
            catch (Exception ex)
            {
                SetStatus("Update check failed — launching current version.", $"({ex.Message})");
                await Task.Delay(1800);
                Launch();
                return;
            }

            // The deserializer returns null for a JSON literal null; malformed JSON throws instead
            // and lands in the catch above.
            if (manifest is null)
            {
                SetStatus("Could not parse update manifest — launching current version.");
                await Task.Delay(1800);
                Launch();
                return;
            }

            _remoteVer = manifest.Version;
            SetProgress(0.08f);

            // Any difference triggers a download, including a lower remote version. The comparison
            // is textual and ignores case, so "1.2" and "1.2.0" count as different.
            bool needsUpdate = !string.Equals(_installedVer, manifest.Version, StringComparison.OrdinalIgnoreCase);
            // A missing executable forces an install even when the recorded version matches.
            bool needsInstall = !File.Exists(UpdateManager.AppExe);

            if (!needsUpdate && !needsInstall)
            {
                SetStatus("Up to date.", $"v{_installedVer}  ✓");
                SetProgress(1f);
                await Task.Delay(700);
                Launch();
                return;
            }

            string label = needsInstall
                ? $"Installing v{manifest.Version}..."
                : $"Updating  v{_installedVer}  →  v{manifest.Version}...";
            SetStatus(label);
            SetProgress(0.12f);

            // A Progress created on the UI thread posts its callbacks back to that thread.
            // Download progress maps onto 0.12 to 0.82; half done gives 0.12 + 0.5 * 0.70 = 0.47.
            // With an unknown length (total -1) the display stays unchanged, and the MB figures
            // use integer division, so 5,767,168 bytes shows as 5.
            var progress = new Progress<(long done, long total)>(p =>
            {
                if (p.total > 0)
                {
                    float pct = (float)p.done / p.total;
                    SetProgress(0.12f + pct * 0.70f);
                    long doneMb = p.done / (1024 * 1024);
                    long totalMb = p.total / (1024 * 1024);
                    SetStatus(label, $"{doneMb} MB / {totalMb} MB");
                }
            });

            string zipPath;
            try
            {
                zipPath = await UpdateManager.DownloadUpdateAsync(manifest.ZipUrl, progress);
            }
            catch (Exception ex)
            {
                _hasError = true;
                SetStatus("Download failed.", ex.Message);
                Invalidate();
                await Task.Delay(4000);
                Launch();
                return;
            }

            SetStatus("Extracting...");
            SetProgress(0.84f);
            // Extraction runs on a pool thread; an exception there propagates through the await to
            // the outer catch.
            await Task.Run(() => UpdateManager.ExtractUpdate(zipPath));
            SetProgress(0.94f);

            // The version is written only after extraction succeeds, so a failed extract leaves
            // the old version recorded and the next start tries again.
            UpdateManager.WriteInstalledVersion(manifest.Version);
            await Task.Run(() => UpdateManager.CleanCache());

            // Updating the field lets the next repaint show the new version label.
            _installedVer = manifest.Version;
            SetStatus("Ready.", $"v{manifest.Version}  installed");
            SetProgress(1f);
            await Task.Delay(600);
            Launch();
        }
        catch (Exception ex)
        {
            _hasError = true;
            SetStatus("Unexpected error.", ex.Message);
            Invalidate();
            await Task.Delay(5000);
            Launch();
        }
    }

    private void Launch()
    {
        // The timer stops before the executable check, so in the error case the form stays open
        // showing a static bar and the message.
        _glowTimer?.Stop();

        if (!File.Exists(UpdateManager.AppExe))
        {
            _hasError = true;
            SetStatus("App not found. Please reinstall.", UpdateManager.AppExe);
            Invalidate();
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = UpdateManager.AppExe,
            UseShellExecute = true,
        });

        // Application.Exit ends the message loop that Main started, and the launcher process
        // exits.
        Application.Exit();
    }

    // ── Thread-safe UI updates ────────────────────────────────
    private void SetStatus(string line1, string line2 = "")
    {
        // Invoke runs the update synchronously on the UI thread when this is called from another
        // thread.
        if (InvokeRequired) { Invoke(new Action(() => SetStatus(line1, line2))); return; }
        _statusLine1 = line1;
        _statusLine2 = line2;
        Invalidate();
    }

    private void SetProgress(float value)
    {
        if (InvokeRequired) { Invoke(new Action(() => SetProgress(value))); return; }
        _progress = value;
        Invalidate();
    }

    /// <summary>
    /// This disposes the timer and splash image along with the three static fonts.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _glowTimer?.Dispose();
            _splash?.Dispose();
            FontStatus.Dispose();
            FontVersion.Dispose();
            FontTitle.Dispose();
        }
        base.Dispose(disposing);
    }
}

// ============================================================
//  Program.cs  (entry point)
// ============================================================
internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm());
    }
}

// ============================================================
//  Models/VersionManifest.cs
// ============================================================
public class VersionManifest
{
    /// <summary>
    /// Properties absent from the JSON keep their empty-string defaults instead of null.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("zipUrl")]
    public string ZipUrl { get; set; } = "";

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = "";
}

// ============================================================
//  Updates/UpdateManager.cs
// ============================================================
public static class UpdateManager
{
    // Release manifest location; PELVETEC_MANIFEST_URL, when set, points it elsewhere
    public static readonly string ManifestUrl = Environment.GetEnvironmentVariable("PELVETEC_MANIFEST_URL")
        ?? "https://launcher-assets.example/releases/version.json";

    /// <summary>
    /// Every other path derives from this root under the user's local application data folder.
    /// </summary>
    static readonly string InstallRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RallaNia", "LightningLynk");

    public static string AppDir => Path.Combine(InstallRoot, "app");
    public static string AppExe => Path.Combine(AppDir, "RallaNiaLightningLynk.exe");
    public static string VersionFile => Path.Combine(InstallRoot, "current_version.txt");
    public static string DownloadCache => Path.Combine(InstallRoot, "download_cache");

    /// <summary>
    /// All requests share this one client and its 30-second timeout.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string GetInstalledVersion()
    {
        // Any read error is swallowed and returns an empty string, which the caller treats as a
        // version mismatch.
        try { return File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : ""; }
        catch { return ""; }
    }

    public static async Task<VersionManifest?> FetchManifestAsync()
    {
        var json = await Http.GetStringAsync(ManifestUrl);
        return JsonSerializer.Deserialize<VersionManifest>(json);
    }

    public static async Task<string> DownloadUpdateAsync(
        string zipUrl,
        IProgress<(long done, long total)> progress,
        CancellationToken ct = default)
    {
        // A manifest fetched over https hands on no package over plain http
        var zipUri = new Uri(zipUrl);
        // This check only rejects a package address whose scheme differs from https when the
        // manifest address itself uses https.
        if (new Uri(ManifestUrl).Scheme == Uri.UriSchemeHttps && zipUri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException($"Package address is not https: {zipUrl}");

        Directory.CreateDirectory(DownloadCache);

        // File name taken from the URL path
        string fileName = Path.GetFileName(zipUri.LocalPath);
        // LocalPath drops the query string; for example, ".../pkg/app-2.zip?x=1" gives
        // "app-2.zip".
        string localZip = Path.Combine(DownloadCache, fileName);

        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk instead
        // of being buffered in memory.
        using var response = await Http.GetAsync(zipUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // The value is -1 when the server sends no Content-Length, and the UI callback then skips
        // its update.
        long total = response.Content.Headers.ContentLength ?? -1L;
        using var src = await response.Content.ReadAsStreamAsync();
        using var dest = File.Create(localZip);

        var buffer = new byte[81920];
        long downloaded = 0;
        int read;
        // The loop ends when ReadAsync returns 0 at the end of the stream; the token can cancel
        // both the reads and the writes.
        while ((read = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            await dest.WriteAsync(buffer, 0, read, ct);
            downloaded += read;
            // Progress is reported once per chunk of at most 81,920 bytes.
            progress.Report((downloaded, total));
        }

        return localZip;
    }

    public static void ExtractUpdate(string zipPath)
    {
        // Extracted beside the app folder first, so a bad zip leaves the installed app in place
        string staging = AppDir + ".new";
        // Any existing staging folder is removed first, because ExtractToDirectory throws if a
        // file it writes already exists.
        if (Directory.Exists(staging))
            Directory.Delete(staging, recursive: true);

        Directory.CreateDirectory(staging);
        ZipFile.ExtractToDirectory(zipPath, staging);

        // Between this delete and the move there is briefly no app folder, and a failed move
        // leaves the launcher reporting that the app was not found.
        if (Directory.Exists(AppDir))
            Directory.Delete(AppDir, recursive: true);
        Directory.Move(staging, AppDir);
    }

    public static void WriteInstalledVersion(string version)
    {
        Directory.CreateDirectory(InstallRoot);
        // The version string is written exactly as it appears in the manifest, and
        // GetInstalledVersion trims it when read.
        File.WriteAllText(VersionFile, version);
    }

    public static void CleanCache()
    {
        // A failed delete is ignored; the next download recreates the folder and File.Create
        // overwrites a same-named file.
        try { if (Directory.Exists(DownloadCache)) Directory.Delete(DownloadCache, recursive: true); }
        catch { }
    }
}
