/*
 * Exercises the tray app end to end. Most tests launch TwoDoTray.exe under mono with a fresh temp
 * data directory and a free loopback port, both passed through environment variables. They then
 * poll tray.log, the process output or the health endpoint. One test instead runs the tray in this
 * process on an STA thread. Dispose removes the data directory after each test.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Runs TwoDoTray.exe under Mono from the app folder that ./run.sh lays out around these binaries, as ./test.sh sets it up.
public class TwoDoTrayTests : IDisposable {
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TwoDoTray.exe");
    /// <summary>
    /// The "N" format yields 32 hex digits without dashes, and xUnit builds a new instance per
    /// test, so each test gets its own directory.
    /// </summary>
    private readonly string data = Path.Combine(Path.GetTempPath(), "2do-test-" + Guid.NewGuid().ToString("N"));
    private readonly int port = FreePort();

    /// <summary>
    /// DirectoryNotFoundException derives from IOException, so a test that never created the
    /// directory passes too.
    /// </summary>
    public void Dispose() { try { Directory.Delete(data, true); } catch (IOException) { } }

    private static int FreePort() {
        // Binding port 0 lets the OS choose a free port, which is released at once so the tray can
        // bind it.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        return port;
    }
    private Process Start(string exe, params string[] args) {
        // Only the exe path is quoted; the other arguments are joined with plain spaces.
        // Redirected output feeds Errors and the "Chrome opened" check.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.EnvironmentVariables["TWODO_DATA_DIR"] = data;
        info.EnvironmentVariables["TWODO_PORT"] = port.ToString();
        return Process.Start(info);
    }
    private static string Errors(Process process) {
        // Standard error is read to the end before waiting, so the child cannot stall on a full
        // pipe.
        using (process) { string errors = process.StandardError.ReadToEnd(); process.WaitForExit(); return errors; }
    }
    private string Log() {
        string path = Path.Combine(data, "tray.log");
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }
    private static bool Until(Func<bool> condition) {
        // Checks up to 100 times, 200 ms apart, giving about 20 seconds before returning false.
        for (int attempt = 0; attempt < 100; attempt++) { if (condition()) return true; Thread.Sleep(200); }
        return false;
    }
    private string Health() {
        using (WebClient client = new WebClient()) return client.DownloadString("http://127.0.0.1:" + port + "/api/health");
    }

    [Fact]
    public async Task OpenStartsTheServerAndOpensChrome() {
        using (Process tray = Start(Exe, "--open")) try {
            Task<string> chrome = tray.StandardOutput.ReadLineAsync();
            // If 20 seconds pass first, WhenAny returns the delay task and Assert.Same fails.
            Assert.Same(chrome, await Task.WhenAny(chrome, Task.Delay(20000)));
            Assert.Equal("Chrome opened http://127.0.0.1:" + port + "/", await chrome);
            string instance;
            // The expected instance id is the lowercase hex SHA-256 of the lowercased data path in
            // UTF-8, which is 64 characters long.
            using (SHA256 sha256 = SHA256.Create()) instance = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(data.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
            Assert.Contains("\"instance\":\"" + instance + "\"", Health());
            string log = Log();
            Assert.Contains("Tray ready on " + Environment.GetEnvironmentVariable("DISPLAY") + ";", log);
            Assert.Contains("Starting server", log);
            Assert.Contains("Running", log);
        } finally { tray.Kill(); }
    }

    [Fact]
    public void StatusShowsTheServerStoppedBehindTheTraysBack() {
        using (Process tray = Start(Exe)) try {
            Assert.True(Until(() => Log().Contains("Running")));
            foreach (Process process in Process.GetProcesses()) {
                // In /proc/<pid>/stat, the text after the command's closing parenthesis begins "
                // state ppid", so index 2 is the parent id. This kills the tray's child processes,
                // and IOException covers processes that exit during the scan.
                try { if (File.ReadAllText("/proc/" + process.Id + "/stat").Split(')')[1].Split(' ')[2] == tray.Id.ToString()) process.Kill(); } catch (IOException) { }
            }
            Assert.True(Until(() => Log().Contains("Server stopped")));
        } finally { tray.Kill(); }
    }

    [Fact]
    public void PortHeldByAnotherAppIsReported() {
        // Holding the port first makes the tray's own bind fail.
        TcpListener other = new TcpListener(IPAddress.Loopback, port);
        other.Start();
        using (Process tray = Start(Exe)) try {
            Assert.True(Until(() => Log().Contains("Port " + port + " is in use by another app")));
        } finally { tray.Kill(); other.Stop(); }
    }

    [Fact]
    public void SelfTestChecksTheIconAndTheAppFiles() {
        string report = Path.Combine(data, "self-test.txt");
        Directory.CreateDirectory(Path.Combine(data, "app", "tray"));
        // Run from the test folder, the self-test passes and writes its report.
        Errors(Start(Exe, "--self-test", report));
        Assert.StartsWith("Icon creation and app files passed.", File.ReadAllText(report));
        string bare = Path.Combine(data, "app", "tray", "TwoDoTray.exe");
        // The copy in data/app/tray has no app files beside it, so its self-test fails.
        File.Copy(Exe, bare);
        Assert.Contains("App files missing.", Errors(Start(bare, "--self-test", report)));
        // Adding distribution.json moves the failure on to the missing bundled runtime.
        File.WriteAllText(Path.Combine(data, "app", "distribution.json"), "{}");
        Assert.Contains("Bundled runtime missing.", Errors(Start(bare, "--self-test", report)));
    }

    [Fact]
    public void MakeIconWritesA64PixelIcon() {
        string file = Path.Combine(data, "2do.ico");
        Directory.CreateDirectory(data);
        Errors(Start(Exe, "--make-icon", file));
        using (Icon icon = new Icon(file)) Assert.Equal(new Size(64, 64), icon.Size);
    }

    [Fact]
    public void QuitEndsTheTrayAndItsServer() {
        // The variables are set on this process because the tray below runs in-process and reads
        // them there.
        Environment.SetEnvironmentVariable("TWODO_DATA_DIR", data);
        Environment.SetEnvironmentVariable("TWODO_PORT", port.ToString());
        Thread ui = new Thread(RunTray);
        // WinForms needs a single-threaded apartment for its message loop.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(Until(() => Log().Contains("Running")));
        // The private Main is called with --quit while the tray runs on the other thread.
        typeof(TwoDoTray).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--quit" } });
        Assert.True(ui.Join(20000));
        // Once the server has ended, the health request throws WebException.
        Assert.Throws<WebException>(() => Health());
    }
    private static void RunTray() { Application.Run(new TwoDoTray(false)); }
}
