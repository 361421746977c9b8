using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Xunit;

/// <summary>
/// One launcher install for one test: a copy of build/app (laid out by `stubs/start.sh --layout`)
/// in its own temp folder, with its own data folder, port and XDG_DATA_HOME. Dispose ends, by
/// id, every process whose command line names that folder, then deletes it.
/// </summary>
sealed class Install : IDisposable {
    static readonly string Repo = FindRepo();
    public readonly string Dir, App, Data, Xdg;
    public readonly int Port = FreePort();
    /// <summary>Environment of the processes started here; a null value removes the variable.</summary>
    public readonly Dictionary<string, string> Env;

    public Install(bool browser = false) {
        Dir = Directory.CreateTempSubdirectory("elysium-test-").FullName;
        App = Path.Combine(Dir, "app");
        Data = Path.Combine(Dir, "data");
        Xdg = Path.Combine(Dir, "xdg");
        // The default-browser fallback finds a command that does nothing.
        string bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0x1ED); // rwxr-xr-x
        Env = new Dictionary<string, string> {
            ["ELYSIUM_DATA_DIR"] = Data, ["ELYSIUM_PORT"] = Port.ToString(), ["XDG_DATA_HOME"] = Xdg,
            ["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH"),
        };
        Run("cp", "-a", Path.Combine(Repo, "build", "app"), App);
        if (browser) Run("bash", Path.Combine(Repo, "stubs", "start.sh"), "--chrome");
    }

    /// <summary>Starts `mono ElysiumLauncher.exe args` with its output in out.log.</summary>
    public Process Start(params string[] args) =>
        Spawn("bash", new[] { "-c", "exec mono \"$0\" \"$@\" >>out.log 2>&1", Path.Combine(App, "ElysiumLauncher.exe") }.Concat(args));

    public Process Spawn(string file, IEnumerable<string> args) {
        ProcessStartInfo psi = new ProcessStartInfo(file) { WorkingDirectory = Dir, UseShellExecute = false };
        foreach (string a in args) psi.ArgumentList.Add(a);
        foreach (var e in Env) {
            if (e.Value == null) psi.Environment.Remove(e.Key); else psi.Environment[e.Key] = e.Value;
        }
        return Process.Start(psi);
    }

    void Run(string file, params string[] args) {
        using Process p = Spawn(file, args);
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    public JsonElement PrintConfig() {
        string file = Path.Combine(Dir, "config.json");
        File.Delete(file);
        using (Process p = Start("--print-config", file)) Assert.True(p.WaitForExit(30000));
        return JsonDocument.Parse(File.ReadAllText(file)).RootElement;
    }

    public string Log(string data = null) {
        string file = Path.Combine(data ?? Data, "launcher.log");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    /// <summary>Waits until the launcher.log in data (default: Data) holds text count times.</summary>
    public string WaitFor(string text, int count = 1, string data = null) {
        for (Stopwatch sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < 60; Thread.Sleep(200)) {
            string log = Log(data);
            if (log.Split(text).Length > count) return log;
        }
        throw new Xunit.Sdk.XunitException($"'{text}' x{count} not logged; launcher.log:\n{Log(data)}\nout.log:\n{Tail("out.log")}");
    }

    string Tail(string name) {
        string file = Path.Combine(Dir, name);
        string text = File.Exists(file) ? File.ReadAllText(file) : "";
        return text.Length > 3000 ? text[^3000..] : text;
    }

    public int ServerPid() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "runtime.json"))).RootElement.GetProperty("pid").GetInt32();

    /// <summary>The chrome.exe stand-in's browser process of this install.</summary>
    public int BrowserPid() {
        string exe = Path.Combine(Xdg, "Google", "Chrome", "Application", "chrome.exe");
        return Pids(argv => argv[0] == exe).Single();
    }

    /// <summary>Processes still running from this install's folder.</summary>
    public int[] Running() => Pids(argv => argv.Any(a => a.Contains(Dir)));

    public static bool Alive(int pid) => File.Exists($"/proc/{pid}/cmdline") && !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z ");

    public static void Kill(int pid) {
        try { using Process p = Process.GetProcessById(pid); p.Kill(); p.WaitForExit(5000); } catch (ArgumentException) {} catch (InvalidOperationException) {}
    }

    static int[] Pids(Func<string[], bool> match) {
        List<int> pids = new List<int>();
        foreach (string d in Directory.GetDirectories("/proc")) {
            if (!int.TryParse(Path.GetFileName(d), out int pid) || pid == Environment.ProcessId) continue;
            try {
                string[] argv = File.ReadAllText(Path.Combine(d, "cmdline")).Split('\0');
                if (argv[0].Length > 0 && match(argv)) pids.Add(pid);
            } catch (IOException) {} catch (UnauthorizedAccessException) {}
        }
        return pids.ToArray();
    }

    static int FreePort() {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static string FindRepo() {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs", "start.sh"))) d = Path.GetDirectoryName(d);
        return d;
    }

    public void Dispose() {
        // Again while a launcher could still restart a server it sees die.
        for (int round = 0; round < 5; round++) {
            int[] pids = Running();
            if (pids.Length == 0) break;
            foreach (int pid in pids) Kill(pid);
        }
        try { Directory.Delete(Dir, true); } catch (IOException) {} catch (UnauthorizedAccessException) {}
    }
}

/// <summary>Input focus on the test's X display, to see a window brought forward.</summary>
static class XFocus {
    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);
    [DllImport("libX11.so.6")] static extern int XGetInputFocus(IntPtr display, out IntPtr window, out int revertTo);
    [DllImport("libX11.so.6")] static extern int XSync(IntPtr display, bool discard);
    static readonly IntPtr Display = XOpenDisplay(IntPtr.Zero);

    public static void Clear() {
        XSetInputFocus(Display, IntPtr.Zero, 0, IntPtr.Zero);
        XSync(Display, false);
    }

    /// <summary>The focused window, or 0 (None) or 1 (PointerRoot).</summary>
    public static long Current() {
        XGetInputFocus(Display, out IntPtr window, out _);
        return (long)window;
    }
}
