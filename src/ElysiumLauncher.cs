/*
 * Starts and supervises a local Python web server and a browser window that serves as its user
 * interface. Static fields are resolved once, when the class loads, from marker files beside the
 * executable and from environment variables: install mode, port, idle timeout, data folder and two
 * tokens. Main takes a per-port mutex, checks for a server that is already running, and otherwise
 * launches one via StartServer. It confirms the new server's identity by matching the pid from
 * runtime.json with the pid reported by the token-protected info endpoint, then opens the UI
 * through OpenUI. While a matching window stays open it polls, restarts a dead server up to five
 * times, and calls StopServer once no window remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// All state is static and initialized in textual order, so each field initializer may rely only on
/// fields declared above it. StoreMode reads Portable, DefaultPort reads StoreMode, ReadDataDir
/// reads both, and LogPath reads DataDir.
/// </summary>
class ElysiumLauncher {
    /// <summary>
    /// Port used in store mode when no valid override is set; other installs fall back to 8765 in
    /// ReadPort, so the two kinds of install default to different ports.
    /// </summary>
    const int StoreDefaultPort = 8790;
    /// <summary>
    /// Header that carries SessionToken on requests to the token-protected endpoints, system info
    /// and shutdown.
    /// </summary>
    const string TokenHeader = "X-Elysium-Token";
    /// <summary>
    /// Prefix matched case-insensitively against visible top-level window titles to find the app's
    /// browser window.
    /// </summary>
    const string AppWindowTitle = "ELYSIUM — VelteZa";
    /// <summary>
    /// Folder holding the launcher executable; marker files, the server script and the bundled
    /// Python runtime are looked up relative to it.
    /// </summary>
    static string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Portable wins over store: IsStore returns false whenever portable.mode exists, so if both
    /// marker files are present the install counts as portable.
    /// </summary>
    static bool Portable = IsPortable();
    static bool StoreMode = IsStore();
    static int DefaultPort = ReadPort();
    static int IdleShutdown = ReadIdleShutdown();
    static string DataDir = ReadDataDir();
    static string LogPath = Path.Combine(DataDir, "launcher.log");
    /// <summary>
    /// OwnsMutex decides, in Main's finally block, whether the mutex is released. It is set to true
    /// even when creating or waiting on the mutex throws, so a mutex failure never blocks startup.
    /// </summary>
    static System.Threading.Mutex SingleInstance = null;
    static bool OwnsMutex = false;
    /// <summary>
    /// Each token comes from the environment when it is at least 16 characters long, otherwise from
    /// NewRandomToken. StartServer passes both tokens to the server, and the bootstrap token also
    /// reaches the browser through the URL fragment.
    /// </summary>
    static string SessionToken = ReadSessionToken();
    static string BootstrapToken = ReadBootstrapToken();
    /// <summary>
    /// Holds the EnumWindows callback in a field, so the delegate stays referenced while native
    /// code is calling it.
    /// </summary>
    static EnumWindowsProc KeepAlive = null;
    /// <summary>
    /// Caches for OwnedByOwnProfile. ownProfile is the browser profile path, computed the first
    /// time it is needed. profileByPid remembers, per process id, whether that process's command
    /// line contained the path, so a cached process is not queried through WMI again.
    /// </summary>
    static string ownProfile = null;
    static readonly Dictionary<uint, bool> profileByPid = new Dictionary<uint, bool>();
    /// <summary>
    /// Every process StartServer launched, restarts included; KillStartedServers terminates any of
    /// them still running at the end.
    /// </summary>
    static List<Process> StartedServers = new List<Process>();

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="GetCurrentPackageFamilyName", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern int GetCurrentPackageFamilyName(ref uint length, StringBuilder name);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="EnumWindows")] static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetWindowText", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="IsWindowVisible")] static extern bool IsWindowVisible(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetWindowThreadProcessId")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="SetForegroundWindow")] static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="ShowWindow")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="OpenProcess")] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="CloseHandle")] static extern bool CloseHandle(IntPtr handle);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="QueryFullProcessImageName", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr handle, uint flags, StringBuilder name, ref uint size);

    /// <summary>
    /// Fills 32 bytes from a cryptographic generator and encodes them as URL-safe Base64 without
    /// padding. 32 bytes give 44 Base64 characters ending in one '='; trimming it leaves 43
    /// characters with no '+', '/' or '='.
    /// </summary>
    static string NewRandomToken() {
        byte[] bytes = new byte[32];
        using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create()) {
            rng.GetBytes(bytes);
        }
        return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
    }

    /// <summary>
    /// Reuses a token from the environment only if it has at least 16 characters; a shorter, empty
    /// or missing value yields a fresh random token.
    /// </summary>
    static string ReadSessionToken() {
        try {
            string v = Environment.GetEnvironmentVariable("ELYSIUM_SESSION_TOKEN");
            if (!string.IsNullOrEmpty(v) && v.Length >= 16) return v;
        } catch {}
        return NewRandomToken();
    }

    /// <summary>
    /// Same rule as ReadSessionToken, applied to the token that is also placed in the browser URL.
    /// </summary>
    static string ReadBootstrapToken() {
        try {
            string v = Environment.GetEnvironmentVariable("ELYSIUM_BOOTSTRAP_TOKEN");
            if (!string.IsNullOrEmpty(v) && v.Length >= 16) return v;
        } catch {}
        return NewRandomToken();
    }

    /// <summary>
    /// Appends one timestamped line to launcher.log, creating the folder first. Every failure is
    /// swallowed, so logging can never abort startup or shutdown.
    /// </summary>
    static void Log(string msg) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
        } catch {}
    }

    static bool IsPortable() {
        try {
            return File.Exists(Path.Combine(Root, "portable.mode"));
        } catch { return false; }
    }

    static bool IsStore() {
        if (Portable) return false;
        try {
            return File.Exists(Path.Combine(Root, "store.mode"));
        } catch { return false; }
    }

    /// <summary>
    /// Picks the data folder in priority order. First ELYSIUM_DATA_DIR, made absolute. Then, in
    /// portable mode, the data folder next to the executable. In store mode, the package's
    /// LocalCache path when a family name can be read, or else a store-specific folder under local
    /// app data. Last, a plain folder under local app data.
    /// </summary>
    static string ReadDataDir() {
        try {
            string v = Environment.GetEnvironmentVariable("ELYSIUM_DATA_DIR");
            if (!string.IsNullOrEmpty(v)) return Path.GetFullPath(v);
        } catch {}
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (Portable) return Path.Combine(Root, "data");
        if (StoreMode) {
            string family = PackageFamilyName();
            // BrowserProfileDir builds this same path with browser-profile appended, so in store
            // mode the data folder and the profile stay side by side.
            if (family != null) return Path.Combine(localAppData, "Packages", family, "LocalCache", "Local", "VelteZa", "ELYSIUM Store");
            return Path.Combine(localAppData, "VelteZa", "ELYSIUM Store");
        }
        return Path.Combine(localAppData, "VelteZa", "ELYSIUM");
    }

    /// <summary>
    /// Uses the two-call pattern. The first call, with a null buffer, only reports the needed
    /// length, and any other return code or a zero length gives null. The second call fills a
    /// buffer of that size and must return 0. If a call throws, for instance because the function
    /// cannot be found, the result is also null.
    /// </summary>
    static string PackageFamilyName() {
        try {
            uint length = 0;
            int rc = GetCurrentPackageFamilyName(ref length, null);
            // 122 = ERROR_INSUFFICIENT_BUFFER: the process has a package identity
            if (rc != 122 || length == 0) return null;
            StringBuilder sb = new StringBuilder((int)length);
            if (GetCurrentPackageFamilyName(ref length, sb) != 0) return null;
            string name = sb.ToString();
            return string.IsNullOrEmpty(name) ? null : name;
        } catch { return null; }
    }

    /// <summary>
    /// In store mode without a custom data folder, the profile path is rebuilt from the package
    /// family name; in every other case it sits inside DataDir. OwnedByOwnProfile searches browser
    /// command lines for this exact string, so it must stay equal to what OpenUI passes as
    /// --user-data-dir.
    /// </summary>
    static string BrowserProfileDir() {
        try {
            bool customDataDir = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELYSIUM_DATA_DIR"));
            if (StoreMode && !customDataDir) {
                string family = PackageFamilyName();
                if (family != null) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", family, "LocalCache", "Local", "VelteZa", "ELYSIUM Store", "browser-profile");
            }
        } catch {}
        return Path.Combine(DataDir, "browser-profile");
    }

    /// <summary>
    /// Accepts an override only strictly between 1000 and 65535, that is 1001 to 65534. For
    /// example, ELYSIUM_PORT=80, 70000 or "abc" falls back to 8790 in store mode and 8765
    /// otherwise.
    /// </summary>
    static int ReadPort() {
        try {
            string v = Environment.GetEnvironmentVariable("ELYSIUM_PORT");
            int port;
            if (!string.IsNullOrEmpty(v) && int.TryParse(v, out port) && port > 1000 && port < 65535) return port;
        } catch {}
        return StoreMode ? StoreDefaultPort : 8765;
    }

    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session. Store mode and port are
    /// part of the name, so a store install on 8790 and a regular one on 8765 each allow one
    /// instance of their own.
    /// </summary>
    static string MutexName() {
        return "Local\\ELYSIUM_Launcher_" + (StoreMode ? "Store_" : "") + DefaultPort;
    }

    /// <summary>
    /// Seconds handed to the server as ELYSIUM_IDLE_SHUTDOWN; values under 30, or values that don't
    /// parse, fall back to 180.
    /// </summary>
    static int ReadIdleShutdown() {
        try {
            string v = Environment.GetEnvironmentVariable("ELYSIUM_IDLE_SHUTDOWN");
            int seconds;
            if (!string.IsNullOrEmpty(v) && int.TryParse(v, out seconds) && seconds >= 30) return seconds;
        } catch {}
        return 180;
    }

    static bool PortOpen(int port) {
        try {
            foreach (IPEndPoint ep in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()) {
                if (ep.Port == port) return PortConnect(port);
            }
            return false;
        } catch { return PortConnect(port); }
    }

    /// <summary>
    /// Connects asynchronously and waits at most 300 ms. The result is true only if the connect
    /// finished in time and EndConnect didn't throw; a refused connection throws there and yields
    /// false. The using block closes the socket on every path.
    /// </summary>
    static bool PortConnect(int port) {
        try {
            using (TcpClient c = new TcpClient()) {
                IAsyncResult r = c.BeginConnect("127.0.0.1", port, null, null);
                bool wait = r.AsyncWaitHandle.WaitOne(300); // 0.3s — sufficient on localhost
                if (wait) c.EndConnect(r);
                return wait;
            }
        } catch { return false; }
    }

    /// <summary>
    /// Searches the /api/health body as plain text for an ok flag set to true, in compact or
    /// single-space JSON form only. A timeout after 1.2 s, an error status, or any other formatting
    /// gives false.
    /// </summary>
    static bool HealthOk(int port) {
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
            req.Timeout = 1200;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                    string txt = sr.ReadToEnd();
                    return txt.Contains("\"ok\":true") || txt.Contains("\"ok\": true");
                }
            }
        } catch { return false; }
    }

    /// <summary>
    /// Same request as HealthOk, but it returns the raw body, or an empty string on any failure, so
    /// callers can use Contains without a null check.
    /// </summary>
    static string HealthBody(int port) {
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/health");
            req.Timeout = 1200;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                    return sr.ReadToEnd();
                }
            }
        } catch { return ""; }
    }

    /// <summary>
    /// True when the health body names this app in its app field, again matched as text in compact
    /// or single-space form only.
    /// </summary>
    static bool HealthIsElysium(int port) {
        string txt = HealthBody(port);
        return txt.Contains("\"app\":\"ELYSIUM\"") || txt.Contains("\"app\": \"ELYSIUM\"");
    }

    /// <summary>
    /// Scans 20 ports starting at DefaultPort, for example 8765 through 8784. It returns -1 at the
    /// first one that accepts a connection, passes HealthOk and names the app; otherwise it returns
    /// 0. It never returns a port number, so Main can only report a found server and focus its
    /// window.
    /// </summary>
    static int FindRunningPort() {
        for (int p = DefaultPort; p < DefaultPort + 20; p++) {
            if (PortOpen(p) && HealthOk(p) && HealthIsElysium(p)) return -1;
        }
        return 0;
    }

    /// <summary>
    /// Reads port and pid from runtime.json in the data folder with regular expressions, where the
    /// first match of each key wins. The port is returned only when the pid equals the process just
    /// started; otherwise, as with a file left by another process, the result is 0.
    /// </summary>
    static int ReadRuntimePort(int expectedPid) {
        try {
            string file = Path.Combine(DataDir, "runtime.json");
            if (!File.Exists(file)) return 0;
            string txt = File.ReadAllText(file);
            var portMatch = System.Text.RegularExpressions.Regex.Match(txt, "\"port\"\\s*:\\s*(\\d+)");
            var pidMatch = System.Text.RegularExpressions.Regex.Match(txt, "\"pid\"\\s*:\\s*(\\d+)");
            if (portMatch.Success && pidMatch.Success && int.Parse(pidMatch.Groups[1].Value) == expectedPid) return int.Parse(portMatch.Groups[1].Value);
        } catch {}
        return 0;
    }

    /// <summary>
    /// Polls every 250 ms until the deadline. A port counts as ready only when runtime.json names
    /// it for this pid, its health check passes, and the token-protected info endpoint reports the
    /// same pid, so a different process on that port, or one that rejects the session token, is
    /// never accepted. With 40000 ms this allows at most 160 rounds, fewer because each round's
    /// HTTP calls take time too.
    /// </summary>
    static int WaitServerReadyRuntime(int expectedPid, int timeoutMs) {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs) {
            int p = ReadRuntimePort(expectedPid);
            if (p > 0 && HealthOk(p) && ServerPid(p) == expectedPid) return p;
            System.Threading.Thread.Sleep(250);
        }
        return 0;
    }

    /// <summary>
    /// Calls /api/system/info with the session token and extracts the first pid number from the
    /// reply. Any failure, including a rejected token, gives 0, which never matches a started
    /// process's id.
    /// </summary>
    static int ServerPid(int port) {
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/system/info");
            req.Timeout = 2000;
            req.Headers[TokenHeader] = SessionToken;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
                    string txt = sr.ReadToEnd();
                    var m = System.Text.RegularExpressions.Regex.Match(txt, "\"pid\"\\s*:\\s*(\\d+)");
                    if (m.Success) return int.Parse(m.Groups[1].Value);
                }
            }
        } catch {}
        return 0;
    }

    /// <summary>
    /// Search order: the bundled runtime next to the executable or one folder up; per-user installs
    /// in the Python314, Python313 and Python312 folders; the same folders at the root of C:; and
    /// finally whatever where.exe finds on PATH, first for python.exe and then for py.exe. A
    /// candidate path that throws in GetFullPath is skipped.
    /// </summary>
    static string FindPython() {
        string[] candidates = new string[] {
            Path.Combine(Root, "runtime", "python", "python.exe"),
            Path.Combine(Root, "..", "runtime", "python", "python.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python", "Python314", "python.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python", "Python313", "python.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python", "Python312", "python.exe"),
            "C:\\Python314\\python.exe", "C:\\Python313\\python.exe", "C:\\Python312\\python.exe"
        };
        foreach (string c in candidates) {
            try {
                string full = Path.GetFullPath(c);
                if (File.Exists(full)) return full;
            } catch {}
        }
        string[] pathCandidates = new string[] { "python.exe", "py.exe" };
        foreach (string exe in pathCandidates) {
            string w = Which(exe);
            if (!string.IsNullOrEmpty(w)) return w;
        }
        return null;
    }

    /// <summary>
    /// Runs where.exe hidden and returns the first line of its output; where.exe lists every match
    /// on its own line. Standard output is read to the end before waiting, so a full pipe cannot
    /// stall the child. If the 3 s wait runs out, reading ExitCode throws and null is returned.
    /// </summary>
    static string Which(string name) {
        try {
            ProcessStartInfo psi = new ProcessStartInfo("where.exe", name);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            Process p = Process.Start(psi);
            string outTxt = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(3000);
            if (p.ExitCode == 0 && !string.IsNullOrWhiteSpace(outTxt)) return outTxt.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        } catch {}
        return null;
    }

    /// <summary>
    /// Checks the usual machine-wide and per-user Edge folders in this order and returns the first
    /// msedge.exe that exists, or null.
    /// </summary>
    static string FindEdge() {
        string[] candidates = new string[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe")
        };
        foreach (string c in candidates) if (File.Exists(c)) return c;
        return null;
    }

    /// <summary>
    /// Works like FindEdge for Chrome, except that the 64-bit Program Files folder is checked
    /// first.
    /// </summary>
    static string FindChrome() {
        string[] candidates = new string[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe")
        };
        foreach (string c in candidates) if (File.Exists(c)) return c;
        return null;
    }

    /// <summary>
    /// Returns the full path of the first main.py found, in a server folder beside the executable
    /// or one folder up, or null. Main checks this before starting anything, and StartServer checks
    /// it again.
    /// </summary>
    static string ServerPath() {
        // Looks in the portable folder layout.
        string[] candidates = new string[] {
            Path.Combine(Root, "server", "main.py"),
            Path.Combine(Root, "..", "server", "main.py")
        };
        foreach (string c in candidates) {
            string f = Path.GetFullPath(c);
            if (File.Exists(f)) return f;
        }
        return null;
    }

    /// <summary>
    /// Maps a window to the file name of its owning process's executable; for example, a path
    /// ending in \msedge.exe gives msedge.exe. Null comes back when the pid, the handle or the
    /// query is unavailable, and the finally block closes the handle on every path after it opens.
    /// </summary>
    static string ProcessNameOf(IntPtr hWnd) {
        try {
            uint pid;
            GetWindowThreadProcessId(hWnd, out pid);
            if (pid == 0) return null;
            // 0x1000 = PROCESS_QUERY_LIMITED_INFORMATION
            IntPtr handle = OpenProcess(0x1000, false, pid);
            if (handle == IntPtr.Zero) return null;
            try {
                // size is counted in characters and equals the buffer capacity, so an image path
                // longer than that makes the query fail and null is returned.
                uint size = 1024;
                StringBuilder sb = new StringBuilder(1024);
                if (!QueryFullProcessImageName(handle, 0, sb, ref size)) return null;
                string path = sb.ToString();
                int slash = path.LastIndexOf('\\');
                return slash >= 0 ? path.Substring(slash + 1) : path;
            } finally {
                CloseHandle(handle);
            }
        } catch { return null; }
    }

    /// <summary>
    /// Compares the lowercased executable name against five browser and web view binaries. Together
    /// with the title check, this keeps other programs showing the same title text from counting as
    /// the app window.
    /// </summary>
    static bool IsBrowserProcess(string name) {
        if (string.IsNullOrEmpty(name)) return false;
        string n = name.ToLowerInvariant();
        return n == "msedge.exe" || n == "chrome.exe" || n == "firefox.exe" || n == "brave.exe" || n == "msedgewebview2.exe";
    }

    /// <summary>
    /// Outside store mode every candidate window counts. In store mode a window counts only when
    /// its process's command line, read through WMI, contains this launcher's profile path, so a
    /// browser running with another profile is ignored. A missing command line or a WMI error
    /// counts as owned, and only definite answers are cached per pid.
    /// </summary>
    static bool OwnedByOwnProfile(IntPtr hWnd) {
        if (!StoreMode) return true;
        try {
            uint pid;
            GetWindowThreadProcessId(hWnd, out pid);
            if (pid == 0) return false;
            bool owned;
            if (profileByPid.TryGetValue(pid, out owned)) return owned;
            if (ownProfile == null) ownProfile = BrowserProfileDir();
            string cmdLine = null;
            using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + pid)) {
                foreach (System.Management.ManagementObject mo in searcher.Get()) {
                    cmdLine = mo["CommandLine"] as string;
                    mo.Dispose();
                }
            }
            if (cmdLine == null) return true;
            owned = cmdLine.IndexOf(ownProfile, StringComparison.OrdinalIgnoreCase) >= 0;
            profileByPid[pid] = owned;
            return owned;
        } catch { return true; }
    }

    /// <summary>
    /// Enumerates top-level windows and collects each visible one whose title starts with the app
    /// title, whose process is a known browser and, in store mode, which uses this launcher's
    /// profile. The callback always returns true so enumeration covers every window, and exceptions
    /// inside it are swallowed so none escape through the native call.
    /// </summary>
    static List<IntPtr> FindElysiumWindows() {
        List<IntPtr> found = new List<IntPtr>();
        KeepAlive = (hWnd, lParam) => {
            try {
                if (!IsWindowVisible(hWnd)) return true;
                StringBuilder sb = new StringBuilder(512);
                GetWindowText(hWnd, sb, sb.Capacity);
                string title = (sb.ToString() ?? "").Trim();
                if (title.StartsWith(AppWindowTitle, StringComparison.OrdinalIgnoreCase) && IsBrowserProcess(ProcessNameOf(hWnd)) && OwnedByOwnProfile(hWnd)) found.Add(hWnd);
            } catch {}
            return true;
        };
        try { EnumWindows(KeepAlive, IntPtr.Zero); } catch {}
        return found;
    }

    /// <summary>
    /// Used both to detect the window appearing after launch and, in Main's supervision loop, to
    /// detect it closing.
    /// </summary>
    static bool UiWindowOpen() {
        return FindElysiumWindows().Count > 0;
    }

    /// <summary>
    /// Restores and brings forward the first matching window in enumeration order; when no window
    /// matches, it does nothing.
    /// </summary>
    static void FocusElysiumWindow() {
        List<IntPtr> windows = FindElysiumWindows();
        if (windows.Count == 0) return;
        try {
            ShowWindow(windows[0], 9); // SW_RESTORE
            SetForegroundWindow(windows[0]);
        } catch {}
    }

    /// <summary>
    /// Writes the resolved settings as one hand-built JSON object to the given file, in UTF-8
    /// without a byte order mark. Only backslashes are escaped, each becoming two; the booleans and
    /// the port are written bare.
    /// </summary>
    static void PrintConfig(string outFile) {
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"portable\":").Append(Portable ? "true" : "false")
          .Append(",\"store\":").Append(StoreMode ? "true" : "false")
          .Append(",\"port\":").Append(DefaultPort)
          .Append(",\"mutex\":\"").Append(MutexName().Replace("\\", "\\\\")).Append("\"")
          .Append(",\"data_dir\":\"").Append(DataDir.Replace("\\", "\\\\")).Append("\"")
          .Append(",\"browser_profile\":\"").Append(BrowserProfileDir().Replace("\\", "\\\\")).Append("\"}");
        File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(false));
    }

    [STAThread]
    static void Main(string[] args) {
        // With exactly --print-config and an output path, it writes the settings and exits before
        // the mutex, the window checks or any server start. Errors are swallowed, which can leave
        // no file behind.
        if (args != null && args.Length == 2 && args[0] == "--print-config") {
            try { PrintConfig(args[1]); } catch {}
            return;
        }
        System.Windows.Forms.Application.EnableVisualStyles();
        // A store-mode start without a package family name stops here, after a log line and a
        // message box, before the mutex is touched.
        if (StoreMode && PackageFamilyName() == null) {
            Log("Versione Store avviata senza identita' di pacchetto: avvio rifiutato.");
            System.Windows.Forms.MessageBox.Show("Questa copia di ELYSIUM (versione Microsoft Store) non risulta installata dal Microsoft Store su questo computer.\n\nPer usare ELYSIUM installalo dal Microsoft Store con il tuo account Microsoft.", "ELYSIUM", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            return;
        }

        // started records whether this launcher launched the server. Only then does it restart the
        // server, stop it on exit or kill leftover processes.
        Process serverProc = null;
        bool started = false;
        try {
            Log("Avvio ELYSIUM 1.7.0 - portable=" + (Portable ? "si" : "no") + " store=" + (StoreMode ? "si" : "no") + " dati=" + DataDir);
            bool createdNew;
            try {
                // WaitOne(0) tries to take the mutex without blocking. An AbandonedMutexException
                // means the previous owner exited without releasing it; the wait still grants
                // ownership, so the mutex is treated as owned.
                SingleInstance = new System.Threading.Mutex(false, MutexName(), out createdNew);
                try {
                    OwnsMutex = SingleInstance.WaitOne(0, false);
                } catch (System.Threading.AbandonedMutexException) {
                    OwnsMutex = true;
                }
            } catch {
                OwnsMutex = true;
            }
            // A second launcher only brings the existing window forward and exits, without
            // touching the server.
            if (!OwnsMutex) {
                Log("Seconda istanza: l'applicazione è già aperta, nessuna nuova finestra.");
                FocusElysiumWindow();
                return;
            }

            string serverPath = ServerPath();
            if (serverPath == null) {
                System.Windows.Forms.MessageBox.Show("File server non trovato. Reinstalla ELYSIUM.", "ELYSIUM", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            int port = FindRunningPort();
            // A server already answering for the app is left alone: no request carrying this
            // session's token is sent to it, and startup ends after a message.
            if (port == -1) {
                Log("Server ELYSIUM già attivo ma non autenticabile con il token di questa sessione: nessun comando inviato.");
                FocusElysiumWindow();
                System.Windows.Forms.MessageBox.Show("ELYSIUM risulta già in esecuzione.\nChiudi la finestra esistente e riavvia l'applicazione dal launcher.", "ELYSIUM", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }

            // The server is given DefaultPort, but the port used from here on is the one
            // WaitServerReadyRuntime reads from runtime.json.
            if (port == 0) {
                serverProc = StartServer(DefaultPort);
                // A null process means no interpreter was found or the launch threw; the script
                // path was already checked above.
                if (serverProc == null) {
                    System.Windows.Forms.DialogResult answer = System.Windows.Forms.MessageBox.Show("Runtime Python non trovato.\n\nQuesta build dovrebbe includere il runtime integrato.\nInstalla Python 3.10+ da python.org oppure reinstalla ELYSIUM completo.\n\nAprire la pagina di download?", "ELYSIUM", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    if (answer == System.Windows.Forms.DialogResult.Yes) {
                        try { Process.Start("https://www.python.org/downloads/"); } catch {}
                    }
                    return;
                }
                started = true;

                // Allows up to 40 s for the first start, against 20 s for restarts in the
                // supervision loop.
                port = WaitServerReadyRuntime(serverProc.Id, 40000);
                if (port == 0) {
                    Log("Il server non ha risposto entro 40 secondi.");
                    try { if (!serverProc.HasExited) serverProc.Kill(); } catch {}
                    System.Windows.Forms.MessageBox.Show("ELYSIUM non è riuscito ad avviarsi.\nLog: " + LogPath, "ELYSIUM", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
                // A second identity check just before the UI opens; a mismatch, or 0 from a failed
                // call, kills the process started here and aborts.
                int realPid = ServerPid(port);
                if (realPid != serverProc.Id) {
                    Log("Identità del server non verificata (pid atteso " + serverProc.Id + ", pid reale " + realPid + "): avvio annullato.");
                    try { if (!serverProc.HasExited) serverProc.Kill(); } catch {}
                    System.Windows.Forms.MessageBox.Show("ELYSIUM non ha superato la verifica di identità del server.\nLog: " + LogPath, "ELYSIUM", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
                Log("Server pronto sulla porta " + port + " (pid " + serverProc.Id + "), identità verificata.");
            }

            // The bootstrap token travels in the URL fragment, which browsers keep out of the HTTP
            // request. It is escaped because a token taken from the environment may contain any
            // characters.
            Process browser = OpenUI("http://127.0.0.1:" + port + "/#bootstrap=" + Uri.EscapeDataString(BootstrapToken));
            // OpenUI returns null both on failure and after falling back to the default browser;
            // in either case the server started here is stopped and the launcher exits.
            if (browser == null) {
                Log("Impossibile aprire l'interfaccia utente.");
                if (started) StopServer(port, serverProc);
                return;
            }

            // Polls every 500 ms, 90 checks in all, for the app window; the browser process object
            // is not watched, only windows matched by title and process.
            bool windowSeen = false;
            int waitMs = 0;
            while (waitMs < 45000) {
                if (UiWindowOpen()) {
                    windowSeen = true;
                    break;
                }
                System.Threading.Thread.Sleep(500);
                waitMs += 500;
            }
            if (!windowSeen) {
                Log("Finestra ELYSIUM non rilevata entro 45 secondi.");
                if (started) StopServer(port, serverProc);
                return;
            }
            Log("Finestra ELYSIUM aperta.");

            // Supervision loop, run every 700 ms while a matching window exists. Only a server
            // this launcher started is restarted, at most 5 times over the whole session, so the
            // sixth exit ends the loop.
            int restarts = 0;
            while (UiWindowOpen()) {
                if (started && serverProc != null && serverProc.HasExited) {
                    if (restarts >= 5) {
                        Log("Il server locale e terminato troppe volte: arresto del launcher.");
                        break;
                    }
                    restarts++;
                    Log("Il server locale si e chiuso in modo inatteso: riavvio " + restarts + "/5.");
                    // A restart must come back on the same port the open page uses; any other
                    // port, or 0 after 20 s, ends supervision, since the page's URL carries the
                    // old port.
                    serverProc = StartServer(port);
                    if (serverProc == null || serverProc.HasExited || WaitServerReadyRuntime(serverProc.Id, 20000) != port) {
                        Log("Riavvio del server non riuscito o identità non verificata.");
                        break;
                    }
                    Log("Server riavviato sulla porta " + port + " (pid " + serverProc.Id + ").");
                }
                System.Threading.Thread.Sleep(700);
            }

            // Reached when the window has closed, restarts are used up, or a restart failed.
            Log("Finestra ELYSIUM chiusa: arresto del server.");
            // StopServer handles the current process, then KillStartedServers ends any earlier one
            // still alive, such as a restart that failed its readiness check.
            if (started) StopServer(port, serverProc);
            if (started) KillStartedServers();
        } catch (Exception ex) {
            // Any unexpected exception is logged in full and shown in a message box; the finally
            // block still releases the mutex.
            Log("FATAL " + ex.ToString());
            try { System.Windows.Forms.MessageBox.Show("Errore avvio ELYSIUM:\n" + ex.Message + "\n\nLog: " + LogPath, "ELYSIUM", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); } catch {}
        } finally {
            // Releases the mutex only if this instance holds it; ReleaseMutex throws on a thread
            // that does not own the mutex.
            if (OwnsMutex && SingleInstance != null) {
                try { SingleInstance.ReleaseMutex(); } catch {}
                try { SingleInstance.Dispose(); } catch {}
            }
        }
    }

    /// <summary>
    /// Launches main.py with the interpreter found, hidden and with output redirected, and passes
    /// its settings as environment variables added to the launcher's own. It returns null if no
    /// interpreter or script is found or the start throws. Each started process is recorded for
    /// KillStartedServers and has its output copied to server.log.
    /// </summary>
    static Process StartServer(int port) {
        try {
            string py = FindPython();
            if (string.IsNullOrEmpty(py)) return null;
            string server = ServerPath();
            if (server == null) return null;
            Log("Python: " + py);
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = py;
            // The script path is quoted so a path containing spaces arrives as one argument.
            psi.Arguments = "\"" + server + "\"";
            // Runs from the script folder's parent; for example, Root\server\main.py runs with
            // Root as the working directory.
            psi.WorkingDirectory = Path.GetDirectoryName(Path.GetDirectoryName(server));
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // WaitServerReadyRuntime learns the port from runtime.json, not from this value.
            psi.EnvironmentVariables["ELYSIUM_PORT"] = port.ToString();
            psi.EnvironmentVariables["ELYSIUM_IDLE_SHUTDOWN"] = IdleShutdown.ToString();
            // The resolved data folder is passed on so the server works in the same folder where
            // ReadRuntimePort looks for runtime.json.
            psi.EnvironmentVariables["ELYSIUM_DATA_DIR"] = DataDir;
            psi.EnvironmentVariables["ELYSIUM_PORTABLE"] = Portable ? "1" : "0";
            psi.EnvironmentVariables["ELYSIUM_SESSION_TOKEN"] = SessionToken;
            psi.EnvironmentVariables["ELYSIUM_BOOTSTRAP_TOKEN"] = BootstrapToken;
            Process p = Process.Start(psi);
            if (p != null) {
                StartedServers.Add(p);
                PumpServerLog(p);
            }
            return p;
        } catch (Exception ex) {
            Log("StartServer: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Copies stdout and stderr into server.log on two background threads, stamping each line and
    /// tagging it out or err. Draining both pipes keeps the child from stalling on a full pipe
    /// buffer. The file opens in append mode with read and write sharing, and one lock keeps lines
    /// from the two threads apart; the file is closed when both pipes end. If the file can't be
    /// opened, lines are still read and dropped.
    /// </summary>
    static void PumpServerLog(Process proc) {
        if (proc == null) return;
        string logFile = Path.Combine(DataDir, "server.log");
        try { Directory.CreateDirectory(DataDir); } catch {}
        StreamWriter writer = null;
        try {
            FileStream fs = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            writer = new StreamWriter(fs, Encoding.UTF8);
        } catch {
            writer = null;
        }
        object writeLock = new object();
        int open = 2;
        Action<StreamReader, string> pump = (reader, tag) => {
            try {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    try {
                        if (writer != null) {
                            lock (writeLock) {
                                writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + tag + "] " + line);
                                writer.Flush();
                            }
                        }
                    } catch {}
                }
            } catch {}
            // The second pump to end closes the log file.
            if (System.Threading.Interlocked.Decrement(ref open) == 0 && writer != null) {
                lock (writeLock) { try { writer.Dispose(); } catch {} }
            }
        };
        // Background threads don't keep the launcher alive after Main returns; each pump ends when
        // its pipe reaches end of stream, and the file is closed once both have ended.
        System.Threading.Thread outThread = new System.Threading.Thread(() => pump(proc.StandardOutput, "out"));
        System.Threading.Thread errThread = new System.Threading.Thread(() => pump(proc.StandardError, "err"));
        outThread.IsBackground = true;
        errThread.IsBackground = true;
        outThread.Start();
        errThread.Start();
    }

    /// <summary>
    /// Kills each recorded process that is still running, ignoring errors, then clears the list, so
    /// a second call does nothing.
    /// </summary>
    static void KillStartedServers() {
        foreach (Process p in StartedServers) {
            try { if (p != null && !p.HasExited) p.Kill(); } catch {}
        }
        StartedServers.Clear();
    }

    /// <summary>
    /// First asks the server to stop through the token-protected shutdown endpoint with a
    /// confirmation body. It then gives the process 8 s to exit before killing it, and finally
    /// checks the port up to 20 times, 250 ms apart, logging whether it was freed. Without a
    /// process object, only the request and the port check apply.
    /// </summary>
    static void StopServer(int port, Process serverProc) {
        try {
            // Tentativo pulito via API tramite dispositivo di shutdown (confirm=SHUTDOWN)
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/system/shutdown");
            req.Method = "POST";
            req.Timeout = 3000;
            req.ContentType = "application/json";
            req.Headers[TokenHeader] = SessionToken;
            byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"confirm\":\"SHUTDOWN\"}");
            // ContentLength has to be set before the request stream is opened.
            req.ContentLength = body.Length;
            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            try {
                using (req.GetResponse()) {}
            } catch {
                // Probabile chiusura prematura del socket: ignora.
            }
        } catch {}

        // Fallback: chiudi il processo server se ancora attivo
        try { if (serverProc != null && !serverProc.HasExited) { if (!serverProc.WaitForExit(8000)) serverProc.Kill(); } } catch {}
        // Verifica porta libera
        for (int i = 0; i < 20; i++) {
            if (!PortOpen(port)) break;
            System.Threading.Thread.Sleep(250);
        }
        if (PortOpen(port)) Log("Attenzione: la porta " + port + " risulta ancora occupata.");
        else Log("Server arrestato, porta " + port + " libera.");
    }

    /// <summary>
    /// Prefers Edge, then Chrome, each started in app mode with a dedicated profile folder, no
    /// first-run prompts and sync disabled. With neither browser found, or if a start throws, the
    /// URL goes to the shell's default browser and null is returned. The profile's Preferences are
    /// adjusted before any browser starts.
    /// </summary>
    static Process OpenUI(string url) {
        string edge = FindEdge();
        string chrome = FindChrome();
        string profile = BrowserProfileDir();
        Directory.CreateDirectory(profile);
        if (StoreMode) Log("Profilo browser: " + profile);
        HardenBrowserProfile(profile);
        try {
            if (edge != null) {
                // The profile path is quoted and the URL is not; the escaped token and the fixed
                // URL text contain no spaces.
                ProcessStartInfo p = new ProcessStartInfo(edge, "--app=" + url + " --user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check --disable-background-mode --disable-sync --disable-features=msImplicitSignin");
                p.UseShellExecute = false;
                return Process.Start(p);
            }
            if (chrome != null) {
                ProcessStartInfo p = new ProcessStartInfo(chrome, "--app=" + url + " --user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check --disable-sync");
                p.UseShellExecute = false;
                return Process.Start(p);
            }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        } catch (Exception ex) {
            Log("OpenUI " + ex.Message);
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch {}
        }
        return null;
    }

    /// <summary>
    /// Sets signin.allowed, signin.allowed_on_next_startup and sync.requested to false in an
    /// existing profile's Default/Preferences JSON. A missing file, one that isn't a JSON object,
    /// or one already holding all three values as false is left untouched. Any error is logged by
    /// exception type only.
    /// </summary>
    static void HardenBrowserProfile(string profile) {
        string prefsPath = Path.Combine(Path.Combine(profile, "Default"), "Preferences");
        try {
            if (!File.Exists(prefsPath)) return;
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The limits are raised so a large or deeply nested Preferences file parses instead of
            // throwing.
            serializer.MaxJsonLength = int.MaxValue;
            serializer.RecursionLimit = 1000;
            Dictionary<string, object> prefs = serializer.DeserializeObject(File.ReadAllText(prefsPath, Encoding.UTF8)) as Dictionary<string, object>;
            if (prefs == null) {
                Log("Profilo browser: Preferences non leggibile, lasciato invariato.");
                return;
            }
            Dictionary<string, object> signin = prefs.ContainsKey("signin") ? prefs["signin"] as Dictionary<string, object> : null;
            Dictionary<string, object> sync = prefs.ContainsKey("sync") ? prefs["sync"] as Dictionary<string, object> : null;
            // false.Equals matches only a boolean false, so a missing key or any other value leads
            // to a rewrite.
            bool alreadyHardened = signin != null
                && signin.ContainsKey("allowed") && false.Equals(signin["allowed"])
                && signin.ContainsKey("allowed_on_next_startup") && false.Equals(signin["allowed_on_next_startup"])
                && sync != null && sync.ContainsKey("requested") && false.Equals(sync["requested"]);
            if (alreadyHardened) return;
            if (signin == null) {
                signin = new Dictionary<string, object>();
                prefs["signin"] = signin;
            }
            if (sync == null) {
                sync = new Dictionary<string, object>();
                prefs["sync"] = sync;
            }
            signin["allowed"] = false;
            signin["allowed_on_next_startup"] = false;
            sync["requested"] = false;
            // The backup is made only once, so it keeps the first state before any change across
            // runs. The new content is written to a temporary file and then copied over the
            // original, so a failed write leaves Preferences intact.
            string backup = prefsPath + ".elysium-pre-privacy.bak";
            if (!File.Exists(backup)) File.Copy(prefsPath, backup);
            string tmp = prefsPath + ".elysium-tmp";
            File.WriteAllText(tmp, serializer.Serialize(prefs), new UTF8Encoding(false));
            File.Copy(tmp, prefsPath, true);
            File.Delete(tmp);
            Log("Profilo browser: accesso/sincronizzazione account disattivati nel Preferences esistente.");
        } catch (Exception ex) {
            Log("Profilo browser: impossibile aggiornare Preferences (" + ex.GetType().Name + "), lasciato invariato.");
        }
    }
}
