using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

// Each test runs launchers, servers and browsers on one shared X display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PrintConfigTests {
    [Fact]
    public void DefaultInstall_PortRange_RelativeDataDir() {
        using Install i = new Install();
        // A null value makes Spawn remove the variable, so the launcher falls back to its
        // defaults. XDG_DATA_HOME stays set, so the default data folder is created under i.Xdg and
        // not under the real home.
        i.Env["ELYSIUM_PORT"] = null;
        i.Env["ELYSIUM_DATA_DIR"] = null;
        JsonElement c = i.PrintConfig();
        string data = Path.Combine(i.Xdg, "VelteZa", "ELYSIUM");
        Assert.False(c.GetProperty("portable").GetBoolean());
        Assert.False(c.GetProperty("store").GetBoolean());
        Assert.Equal(8765, c.GetProperty("port").GetInt32());
        Assert.Equal("Local\\ELYSIUM_Launcher_8765", c.GetProperty("mutex").GetString());
        Assert.Equal(data, c.GetProperty("data_dir").GetString());
        Assert.Equal(Path.Combine(data, "browser-profile"), c.GetProperty("browser_profile").GetString());

        // The cases sit on both sides of each edge: 1001 and 65534 are kept, while 1000, 65535 and
        // a non-number all fall back to the default 8765.
        foreach ((string value, int port) in new[] { ("1001", 1001), ("65534", 65534), ("1000", 8765), ("65535", 8765), ("abc", 8765) }) {
            i.Env["ELYSIUM_PORT"] = value;
            Assert.Equal(port, i.PrintConfig().GetProperty("port").GetInt32());
        }
        // Spawn sets the working directory to i.Dir, which is why a relative data folder is
        // expected to resolve under it.
        i.Env["ELYSIUM_DATA_DIR"] = "rel/data";
        c = i.PrintConfig();
        Assert.Equal(Path.Combine(i.Dir, "rel", "data"), c.GetProperty("data_dir").GetString());
        Assert.Equal(Path.Combine(i.Dir, "rel", "data", "browser-profile"), c.GetProperty("browser_profile").GetString());
    }

    [Fact]
    public void MarkerFiles_PortableWinsOverStore() {
        using Install i = new Install();
        i.Env["ELYSIUM_PORT"] = null;
        i.Env["ELYSIUM_DATA_DIR"] = null;
        // Both markers are present, and the asserts show portable mode taking precedence: store is
        // false, and data lives in the app folder.
        File.WriteAllText(Path.Combine(i.App, "portable.mode"), "");
        File.WriteAllText(Path.Combine(i.App, "store.mode"), "");
        JsonElement c = i.PrintConfig();
        Assert.True(c.GetProperty("portable").GetBoolean());
        Assert.False(c.GetProperty("store").GetBoolean());
        Assert.Equal(8765, c.GetProperty("port").GetInt32());
        Assert.Equal(Path.Combine(i.App, "data"), c.GetProperty("data_dir").GetString());

        // With only store.mode left, store mode changes three things at once: the default port
        // becomes 8790, the mutex name gains _Store, and the data folder becomes "ELYSIUM Store".
        File.Delete(Path.Combine(i.App, "portable.mode"));
        c = i.PrintConfig();
        Assert.True(c.GetProperty("store").GetBoolean());
        Assert.Equal(8790, c.GetProperty("port").GetInt32());
        Assert.Equal("Local\\ELYSIUM_Launcher_Store_8790", c.GetProperty("mutex").GetString());
        Assert.Equal(Path.Combine(i.Xdg, "VelteZa", "ELYSIUM Store"), c.GetProperty("data_dir").GetString());
    }
}

public class StartWithoutBrowserTests {
    [Fact]
    public void StoreInstallWithoutPackageIdentity_IsRefused() {
        using Install i = new Install();
        // The refusal must come before any server start, as the missing server.log and
        // runtime.json below prove.
        File.WriteAllText(Path.Combine(i.App, "store.mode"), "");
        using Process launcher = i.Start();
        i.WaitFor("Versione Store avviata senza identita' di pacchetto: avvio rifiutato.");
        Assert.False(launcher.WaitForExit(1500)); // blocked on its message box
        Assert.False(File.Exists(Path.Combine(i.Data, "server.log")));
        Assert.False(File.Exists(Path.Combine(i.Data, "runtime.json")));
    }

    [Fact]
    public void NoBrowser_ServerVerifiedThenStoppedThroughShutdown() {
        using Install i = new Install();
        using Process launcher = i.Start();
        Assert.True(launcher.WaitForExit(60000));
        int server = i.ServerPid();
        string log = i.Log();
        Assert.Contains($"Server pronto sulla porta {i.Port} (pid {server}), identità verificata.", log);
        Assert.Contains("Impossibile aprire l'interfaccia utente.", log);
        // EndsWith requires the stop line to be the final log entry, so nothing may be logged
        // after the port is freed.
        Assert.EndsWith($"Server arrestato, porta {i.Port} libera.", log.TrimEnd());
        string serverLog = File.ReadAllText(Path.Combine(i.Data, "server.log"));
        Assert.Contains($"listening on 127.0.0.1:{i.Port}", serverLog);
        Assert.Contains("[out] stopped", serverLog); // left serve_forever through the shutdown endpoint
        Assert.False(Install.Alive(server));
    }

    [Fact]
    public void PortTakenByAnotherProgram_ServerMovesAndLauncherFollowsRuntimeJson() {
        using Install i = new Install();
        // Holding the port forces the server onto the next one, and the launcher must read that
        // port (Port + 1) from runtime.json.
        TcpListener other = new TcpListener(IPAddress.Loopback, i.Port);
        other.Start();
        try {
            using Process launcher = i.Start();
            Assert.True(launcher.WaitForExit(60000));
            string log = i.Log();
            Assert.Contains($"Server pronto sulla porta {i.Port + 1} (pid {i.ServerPid()}), identità verificata.", log);
            Assert.EndsWith($"Server arrestato, porta {i.Port + 1} libera.", log.TrimEnd());
        } finally {
            // The listener is released in finally so the port is not held if an assertion fails.
            other.Stop();
        }
    }

    [Fact]
    public void ServerAlreadyAnswering_SecondServerNotStarted() {
        using Install i = new Install();
        // The first server gets its own data folder. The loop polls for its runtime.json for at
        // most 50 × 100 ms = 5 s.
        string first = Path.Combine(i.Dir, "first");
        i.Env["ELYSIUM_DATA_DIR"] = first;
        using Process server = i.Spawn("python3", new[] { Path.Combine(i.App, "server", "main.py") });
        for (int n = 0; n < 50 && !File.Exists(Path.Combine(first, "runtime.json")); n++) Thread.Sleep(100);
        // Env is only read when a process is spawned, so restoring it affects the launcher and not
        // the server already running.
        i.Env["ELYSIUM_DATA_DIR"] = i.Data;
        using Process launcher = i.Start();
        // The launcher reaches a server on its port that fails authentication with its own token,
        // so it sends no commands and starts no server.
        i.WaitFor("Server ELYSIUM già attivo ma non autenticabile con il token di questa sessione: nessun comando inviato.");
        Assert.False(launcher.WaitForExit(1500)); // blocked on its message box
        Assert.False(File.Exists(Path.Combine(i.Data, "server.log")));
        // The foreign server must be left running.
        Assert.False(server.HasExited);
    }

    [Fact]
    public void NoServerScript_Or_NoPython_StartsNothing() {
        using Install noScript = new Install(), noPython = new Install();
        // One install loses the server script and the other loses the bundled runtime. Each must
        // stop right after its start line.
        Directory.Delete(Path.Combine(noScript.App, "server"), true);
        Directory.Delete(Path.Combine(noPython.App, "runtime"), true);
        foreach (Install i in new[] { noScript, noPython }) {
            using Process launcher = i.Start();
            i.WaitFor("Avvio ELYSIUM 1.7.0");
            Assert.False(launcher.WaitForExit(3000)); // blocked on its message box
            // Exactly one log line means nothing was attempted after the version line.
            Assert.Single(i.Log().Trim().Split('\n'));
            Assert.False(File.Exists(Path.Combine(i.Data, "server.log")));
            // Start uses exec, so mono keeps the bash pid, and launcher.Id is the only process
            // whose command line mentions this install's folder.
            Assert.Equal(new[] { launcher.Id }, i.Running());
        }
    }
}

public class AppWindowTests {
    const string WindowOpen = "Finestra ELYSIUM aperta.";

    [Fact]
    public void Start_OpensWindow_AndHardensExistingProfile() {
        using Install i = new Install(browser: true);
        // A pre-existing Preferences file lets the test check both the byte-for-byte backup and
        // the sign-in and sync flags that are forced off.
        string prefs = Path.Combine(i.Data, "browser-profile", "Default", "Preferences");
        Directory.CreateDirectory(Path.GetDirectoryName(prefs));
        string original = "{\"signin\":{\"allowed\":true},\"sync\":{\"requested\":true},\"homepage\":\"about:blank\"}";
        File.WriteAllText(prefs, original);
        using Process launcher = i.Start();
        i.WaitFor(WindowOpen);
        Assert.Equal(original, File.ReadAllText(prefs + ".elysium-pre-privacy.bak"));
        JsonElement p = JsonDocument.Parse(File.ReadAllText(prefs)).RootElement;
        Assert.False(p.GetProperty("signin").GetProperty("allowed").GetBoolean());
        Assert.False(p.GetProperty("signin").GetProperty("allowed_on_next_startup").GetBoolean());
        Assert.False(p.GetProperty("sync").GetProperty("requested").GetBoolean());
    }

    [Fact]
    public void DeadServer_RestartedOnSamePort_FiveTimesOnly() {
        using Install i = new Install(browser: true);
        using Process launcher = i.Start();
        i.WaitFor(WindowOpen);
        // Each kill must produce restart n of 5 on the same port. The restart message accumulates
        // in the log, so its required count grows with n.
        for (int n = 1; n <= 5; n++) {
            Install.Kill(i.ServerPid());
            i.WaitFor($"riavvio {n}/5.");
            i.WaitFor($"Server riavviato sulla porta {i.Port} (pid", n);
        }
        // This sixth death exceeds the restart limit, so the launcher must give up, stop the
        // server and exit.
        Install.Kill(i.ServerPid());
        i.WaitFor("Il server locale e terminato troppe volte: arresto del launcher.");
        Assert.True(launcher.WaitForExit(30000));
        Assert.EndsWith($"Server arrestato, porta {i.Port} libera.", i.Log().TrimEnd());
    }

    [Fact]
    public void BrowserClosed_ServerShutDownAndLauncherExits() {
        using Install i = new Install(browser: true);
        using Process launcher = i.Start();
        i.WaitFor(WindowOpen);
        int server = i.ServerPid();
        // Ending the browser process is what ends the session, and the server must then leave
        // through its shutdown path.
        Install.Kill(i.BrowserPid());
        Assert.True(launcher.WaitForExit(30000));
        Assert.EndsWith($"Server arrestato, porta {i.Port} libera.", i.Log().TrimEnd());
        Assert.Contains("[out] stopped", File.ReadAllText(Path.Combine(i.Data, "server.log")));
        Assert.False(Install.Alive(server));
    }

    [Fact]
    public void SecondLauncher_FocusesExistingWindow_StartsNoServer() {
        using Install i = new Install(browser: true);
        using Process first = i.Start();
        i.WaitFor(WindowOpen);
        // Focus is cleared first, so a real window found afterwards was focused after the second
        // launcher started.
        XFocus.Clear();
        string second = Path.Combine(i.Dir, "second");
        // The same port but a different data folder gives the second launcher a token the running
        // server rejects.
        i.Env["ELYSIUM_DATA_DIR"] = second;
        using Process launcher = i.Start();
        i.WaitFor("Server ELYSIUM già attivo ma non autenticabile", data: second);
        // The loop polls for up to 25 × 200 ms = 5 s. Only values above 1 denote an actual window.
        for (int n = 0; n < 25 && XFocus.Current() <= 1; n++) Thread.Sleep(200);
        Assert.True(XFocus.Current() > 1, "no window was given the input focus");
        Assert.False(File.Exists(Path.Combine(second, "server.log")));
        Assert.False(first.HasExited);
    }
}
