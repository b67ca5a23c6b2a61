/*
 * Runs a Windows tray app that starts and watches a local Node server for 2do, and opens it in
 * Chrome. Main handles the command-line modes; otherwise it takes a mutex named per port, data
 * folder and desktop, and runs the tray context. The constructor builds the icons and menu and
 * starts a 3-second timer. The first tick calls EnsureServer, later ticks call CheckStatus, and
 * any tick that sees the named quit event calls Quit. The flags checking, quitting, started and
 * openAfterStart coordinate the async handlers, which all run on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class TwoDoTray : ApplicationContext {
    /// <summary>
    /// The parent of the executable's folder, where server.mjs, runtime and tray are looked up.
    /// </summary>
    private static readonly string AppRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
    /// <summary>
    /// The presence of distribution.json marks an installed copy and changes the default data
    /// folder below.
    /// </summary>
    private static readonly bool Installed = File.Exists(Path.Combine(AppRoot, "distribution.json"));
    /// <summary>
    /// TWODO_DATA_DIR wins when set. Otherwise an installed copy uses LocalAppData\2do\data and any
    /// other copy uses a data folder under AppRoot.
    /// </summary>
    private static readonly string DataRoot = Path.GetFullPath(Environment.GetEnvironmentVariable("TWODO_DATA_DIR") ??
        (Installed ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "2do", "data") : Path.Combine(AppRoot, "data")));
    /// <summary>
    /// A non-numeric TWODO_PORT makes int.Parse throw while the type is being initialized.
    /// </summary>
    private static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("TWODO_PORT") ?? "4312");
    private static readonly string Url = "http://127.0.0.1:" + Port + "/";
    /// <summary>
    /// The port, data-folder hash and desktop name together let copies with different data folders
    /// or on different desktops run side by side. The Local\ prefix limits the name to the current
    /// session.
    /// </summary>
    private static readonly string SignalName = "Local\\TwoDoTrayQuit_" + Port + "_" + InstanceId() + "_" + DesktopName();
    private static readonly string MutexName = "Local\\TwoDoTray_" + Port + "_" + InstanceId() + "_" + DesktopName();
    private readonly NotifyIcon tray;
    private readonly ToolStripMenuItem status;
    private readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// An auto-reset event, so the timer's WaitOne(0) consumes a single --quit request.
    /// </summary>
    private readonly EventWaitHandle quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName);
    private readonly Icon runningIcon;
    private readonly Icon stoppedIcon;
    private readonly string root;
    private Process server;
    /// <summary>
    /// checking stops overlapping health checks, started marks the first tick, and openAfterStart
    /// is a one-shot request to open Chrome. lastStatus is null until the first check, so the first
    /// result is always logged.
    /// </summary>
    private bool checking;
    private bool quitting;
    private bool started;
    private bool openAfterStart;
    private bool? lastStatus;

    [DllImport("user32.dll")] private static extern IntPtr GetThreadDesktop(uint id);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetUserObjectInformation(IntPtr h, int type, StringBuilder value, int length, out int needed);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr handle);
    /// <summary>
    /// Returns the SHA-256 of the lower-cased DataRoot as 64 lowercase hex characters, so paths
    /// that differ only in case share an id. Healthy expects the server to echo this id.
    /// </summary>
    private static string InstanceId() {
        using (SHA256 sha256 = SHA256.Create()) return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(DataRoot.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Information type 2 asks for the desktop's name. The 512-character buffer is passed as 1024
    /// bytes. On failure the name falls back to "Default".
    /// </summary>
    private static string DesktopName() {
        int needed;
        StringBuilder value = new StringBuilder(512);
        if (!GetUserObjectInformation(GetThreadDesktop(GetCurrentThreadId()), 2, value, 1024, out needed)) return "Default";
        return value.ToString();
    }
    /// <summary>
    /// Logging errors are swallowed so a read-only or missing data folder never breaks the tray.
    /// </summary>
    private void Log(string value) {
        try { Directory.CreateDirectory(DataRoot); File.AppendAllText(Path.Combine(DataRoot, "tray.log"), DateTime.Now.ToString("s") + " " + value + Environment.NewLine); } catch { }
    }

    /// <summary>
    /// Draws a circle (blue when running, grey when stopped) with a white check mark, then builds a
    /// single-image .ico in memory by hand.
    /// </summary>
    public static Icon MakeIcon(bool running, int size) {
        using (Bitmap bitmap = new Bitmap(size, size)) {
            using (Graphics graphics = Graphics.FromImage(bitmap)) {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                using (SolidBrush brush = new SolidBrush(running ? Color.FromArgb(65, 105, 225) : Color.FromArgb(105, 105, 105))) graphics.FillEllipse(brush, 1, 1, size - 2, size - 2);
                using (Pen pen = new Pen(Color.White, size * 0.105f)) {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    graphics.DrawLines(pen, new PointF[] { new PointF(size * 0.27f, size * 0.51f), new PointF(size * 0.44f, size * 0.67f), new PointF(size * 0.74f, size * 0.34f) });
                }
            }
            using (MemoryStream dib = new MemoryStream()) {
                using (BinaryWriter writer = new BinaryWriter(dib, Encoding.UTF8, true)) {
                    // BITMAPINFOHEADER: 40-byte header, width, and height doubled because icon
                    // bitmaps count the colour rows plus the mask rows. Then 1 plane, 32 bits, no
                    // compression, and the pixel byte count (4096 for size 32). The two zero longs
                    // fill the resolution and colour-count fields.
                    writer.Write(40); writer.Write(size); writer.Write(size * 2); writer.Write((short)1); writer.Write((short)32); writer.Write(0); writer.Write(size * size * 4); writer.Write(0L); writer.Write(0L);
                    // Rows are written bottom-up as the DIB format requires. ToArgb written
                    // little-endian yields the BGRA byte order.
                    for (int y = size - 1; y >= 0; y--) for (int x = 0; x < size; x++) writer.Write(bitmap.GetPixel(x, y).ToArgb());
                    // The AND mask has rows padded to 32 bits: for size 32 that is 32 rows of 4
                    // bytes, 128 bytes. All zero, so transparency comes from the alpha channel.
                    writer.Write(new byte[size * ((size + 31) / 32 * 4)]);
                }
                byte[] image = dib.ToArray();
                using (MemoryStream iconFile = new MemoryStream()) {
                    using (BinaryWriter writer = new BinaryWriter(iconFile, Encoding.UTF8, true)) {
                        // ICONDIR: reserved 0, type 1 (icon), one image.
                        writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
                        // The width and height are stored as single bytes, followed by no palette
                        // and a reserved byte.
                        writer.Write((byte)size); writer.Write((byte)size); writer.Write((byte)0); writer.Write((byte)0);
                        // Planes, bit depth, image byte length, and offset 22, which is the 6-byte
                        // ICONDIR plus the 16-byte entry.
                        writer.Write((short)1); writer.Write((short)32); writer.Write(image.Length); writer.Write(22); writer.Write(image);
                    }
                    return new Icon(new MemoryStream(iconFile.ToArray()));
                }
            }
        }
    }
    /// <summary>
    /// Checks the per-machine 64-bit, 32-bit and per-user Chrome install paths in that order, and
    /// returns null if none exists.
    /// </summary>
    private static string ChromePath() {
        string[] paths = {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe") };
        foreach (string path in paths) if (File.Exists(path)) return path;
        return null;
    }
    public static void OpenChrome() {
        string chrome = ChromePath();
        if (chrome == null) { MessageBox.Show("Google Chrome could not be found.", "2do", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        Process.Start(new ProcessStartInfo(chrome, Url) { UseShellExecute = true });
    }

    /// <summary>
    /// openOnStart asks to open Chrome once, after the server is first confirmed healthy.
    /// </summary>
    public TwoDoTray(bool openOnStart) {
        root = AppRoot; openAfterStart = openOnStart;
        runningIcon = MakeIcon(true, 32);
        stoppedIcon = MakeIcon(false, 32);
        ContextMenuStrip menu = new ContextMenuStrip {
            BackColor = Color.FromArgb(32,32,32), ForeColor = Color.FromArgb(237,237,237), ShowImageMargin = false,
            Font = new Font("Segoe UI", 10), Padding = new Padding(8), Renderer = new DarkRenderer()
        };
        ToolStripMenuItem title = new ToolStripMenuItem("2do") { Enabled = false, Font = new Font("Segoe UI", 13, FontStyle.Bold), Padding = new Padding(12,8,12,2) };
        status = new ToolStripMenuItem("Starting...") { Enabled = false, Padding = new Padding(12,2,12,10) };
        ToolStripMenuItem open = new ToolStripMenuItem("Open in Chrome") { Padding = new Padding(12,9,12,9) };
        open.Click += (s,e) => OpenChrome();
        ToolStripMenuItem start = new ToolStripMenuItem("Start server") { Padding = new Padding(12,9,12,9) };
        // Manual start goes through the same EnsureServer path, which returns early if the server
        // is healthy or still booting.
        start.Click += async (s,e) => await EnsureServer();
        ToolStripMenuItem quit = new ToolStripMenuItem("Quit 2do") { Padding = new Padding(12,9,12,9) };
        quit.Click += (s,e) => Quit();
        menu.Items.AddRange(new ToolStripItem[] { title, status, new ToolStripSeparator(), open, start, new ToolStripSeparator(), quit });

        // Starts with the stopped icon until CheckStatus reports otherwise.
        tray = new NotifyIcon { Icon = stoppedIcon, Text = "2do - Starting", Visible = true, ContextMenuStrip = menu };
        tray.MouseClick += (s,e) => { if (e.Button == MouseButtons.Left) OpenChrome(); };
        timer = new System.Windows.Forms.Timer { Interval = 3000 };
        timer.Tick += async (s, e) => {
            if (quitSignal.WaitOne(0)) { Quit(); return; }
            // The server is first started on the first tick, about 3 seconds after launch. Later
            // ticks only refresh the status.
            if (!started) { started = true; await EnsureServer(); } else await CheckStatus();
        };
        timer.Start();
        Log("Tray ready on " + DesktopName() + "; app folder: " + root);
    }
    /// <summary>
    /// Returns true only for an HTTP 200 whose body contains this instance's id. Timeouts,
    /// connection errors and other failures all give false.
    /// </summary>
    private static async Task<bool> Healthy() {
        try {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url + "api/health");
            request.Timeout = 1500; request.ReadWriteTimeout = 1500; request.Proxy = null;
            using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                string body = await reader.ReadToEndAsync();
                // Matching the instance id keeps a 2do server for another data folder on the same
                // port from counting as ours.
                return response.StatusCode == HttpStatusCode.OK && body.Contains("\"instance\":\"" + InstanceId() + "\"");
            }
        } catch { return false; }
    }
    private async Task EnsureServer() {
        try {
            Log("Checking server");
            if (await Healthy()) { await CheckStatus(); if (openAfterStart) { openAfterStart = false; OpenChrome(); } return; }
            // A child that has been started but is not yet healthy is left to finish booting
            // rather than spawning a second one.
            if (server != null && !server.HasExited) return;
            // Health failed, so anything still accepting connections on the port is some other
            // process; starting would only collide with it.
            using (TcpClient portProbe = new TcpClient()) { try { portProbe.Connect("127.0.0.1", Port); } catch (SocketException) { } if (portProbe.Connected) throw new InvalidOperationException("Port " + Port + " is in use by another app or another 2do data folder. Close that copy before starting this one."); }
            string node = Path.Combine(root, "runtime", "node.exe");
            string pathFile = Path.Combine(root, "tray", "node-path.txt");
            // Falls back to the path stored in node-path.txt when no bundled runtime exists.
            if (!File.Exists(node) && File.Exists(pathFile)) node = File.ReadAllText(pathFile).Trim();
            if (!File.Exists(node)) throw new FileNotFoundException("The Node runtime could not be found.");
            string rootServer = Path.Combine(root, "server.mjs");
            if (!File.Exists(rootServer)) throw new FileNotFoundException("Keep the tray app in the local/tray folder next to the app files.");
            // --tray-child is passed to the server. Stdin is redirected so Quit can ask the child
            // to stop.
            ProcessStartInfo info = new ProcessStartInfo(node, "\"" + rootServer + "\" --tray-child") {
                WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true
            };
            info.EnvironmentVariables["TWODO_DATA_DIR"] = DataRoot;
            info.EnvironmentVariables["TWODO_PORT"] = Port.ToString();
            Log("Starting server: " + rootServer);
            server = Process.Start(info);
            // Polls for up to 20 × 250 ms, about 5 seconds, and stops early once the server is
            // healthy or the child has exited.
            for (int attempt = 0; attempt < 20; attempt++) {
                await Task.Delay(250);
                if (await Healthy() || server.HasExited) break;
            }
            await CheckStatus();
            if (!await Healthy()) throw new InvalidOperationException("2do could not start. Check " + Path.Combine(DataRoot, "tray.log") + " and whether port " + Port + " is available.");
            if (openAfterStart) { openAfterStart = false; OpenChrome(); }
        } catch (Exception ex) { Log(ex.ToString()); status.Text = "Unable to start"; tray.Text = "2do - Unable to start"; tray.ShowBalloonTip(5000, "2do", ex.Message, ToolTipIcon.Warning); }
    }
    /// <summary>
    /// Skips the check while one is already awaiting or the app is quitting, since timer ticks and
    /// EnsureServer can overlap.
    /// </summary>
    private async Task CheckStatus() {
        if (checking || quitting) return;
        checking = true;
        try {
            bool running = await Healthy();
            // Quit may have run during the await and disposed the tray icon, so nothing is touched
            // afterwards.
            if (quitting) return;
            tray.Icon = running ? runningIcon : stoppedIcon;
            tray.Text = running ? "2do - Running (click to open Chrome)" : "2do - Server stopped";
            status.Text = running ? "Running" : "Server stopped";
            // Only status changes are logged, keeping tray.log from growing every 3 seconds.
            if (lastStatus != running) { lastStatus = running; Log(running ? "Running" : "Server stopped"); }
        } finally { checking = false; }
    }
    /// <summary>
    /// quitting is set first so in-flight checks stop touching the UI. The child is stopped before
    /// the tray resources are disposed.
    /// </summary>
    private void Quit() {
        quitting = true;
        timer.Stop();
        tray.Visible = false;
        // Writes "quit" to the child's stdin, closes it and waits up to 5 seconds. Errors are
        // ignored so shutdown still continues.
        if (server != null) { try { if (!server.HasExited) { server.StandardInput.WriteLine("quit"); server.StandardInput.Close(); server.WaitForExit(5000); } } catch { } server.Dispose(); }
        tray.Dispose();
        timer.Dispose();
        runningIcon.Dispose();
        stoppedIcon.Dispose();
        // Ends Application.Run, which lets Main release the mutex.
        ExitThread();
    }
    [STAThread] private static void Main(string[] args) {
        if (args.Length > 0 && args[0] == "--quit") {
            try {
                // Sets the running tray's quit event, then waits up to 10 seconds for its mutex.
                // That mutex is released after Application.Run returns, so this mode normally
                // waits until the tray has shut down. If no tray is running, the missing handles
                // are ignored.
                using (EventWaitHandle signal = EventWaitHandle.OpenExisting(SignalName)) signal.Set();
                using (Mutex mutex = Mutex.OpenExisting(MutexName)) if (mutex.WaitOne(10000)) mutex.ReleaseMutex();
            } catch (WaitHandleCannotBeOpenedException) { }
            return;
        }
        // Writes a 64-pixel running icon to the path given in args[1].
        if (args.Length > 0 && args[0] == "--make-icon") { using (Icon icon = MakeIcon(true, 64)) using (FileStream stream = File.Create(args[1])) icon.Save(stream); return; }
        // Checks icon creation and that the app files exist, then writes a short report to args[1]
        // or to a temp file.
        if (args.Length > 0 && args[0] == "--self-test") {
            using (Icon icon = MakeIcon(true, 32)) if (icon.Width != 32 || icon.Height != 32) throw new Exception("Icon test failed.");
            if (Installed && !File.Exists(Path.Combine(AppRoot, "runtime", "node.exe"))) throw new Exception("Bundled runtime missing.");
            if (!File.Exists(Path.Combine(AppRoot, "server.mjs"))) throw new Exception("App files missing.");
            File.WriteAllText(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "2do-self-test.txt"), "Icon creation and app files passed. Chrome: " + (ChromePath() != null) + ". Data folder: " + DataRoot);
            return;
        }
        using (Mutex mutex = new Mutex(false, MutexName)) {
            // Another tray already owns this port, data folder and desktop, so this launch only
            // opens Chrome.
            if (!mutex.WaitOne(0, false)) { OpenChrome(); return; }
            try {
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                // --open is honoured at any position in the arguments.
                Application.Run(new TwoDoTray(Array.IndexOf(args, "--open") >= 0));
            } finally { mutex.ReleaseMutex(); }
        }
    }
}
