/*
 * Installs the EVRENO tools into each Rhino 8 and 9 found on the machine and points them at the
 * folder this executable sits in. Both the window and the --silent argument run Install. Install
 * checks the extracted library, runs each Rhino's Yak.exe on the bundled .yak package and verifies
 * the installed native plug-in. It then copies scripts with PackageUpdater.Update, writes marker
 * files and repoints any legacy registry registration. Finally it records the library location
 * that SyncRoot.Resolve reads and writes an install receipt; errors go to setup-error.txt under
 * LocalApplicationData\EVRENO.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DALNEVEX.Evreno;
using Microsoft.Win32;

// Windows one-click setup for the EVRENO library.
internal class EvrenoSetup : Form {
    /// <summary>
    /// Must match the version in the bundled .yak file name and in the package folder Yak creates,
    /// because Install builds both paths from it.
    /// </summary>
    private const string PackageVersion = "0.9.17";
    /// <summary>
    /// The folder holding this executable, used as both the library root and the package source.
    /// </summary>
    private readonly string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private Label status = new Label();
    private Button connect = new Button();
    /// <summary>
    /// Index into copy: 0 for Korean, 1 for English, 2 for Chinese, matching the KR, EN and 中文
    /// buttons.
    /// </summary>
    private int language;
    /// <summary>
    /// Four UI strings per language: [0] is the button caption, [1] the introduction, [2] the
    /// progress text and [3] the success text.
    /// </summary>
    private string[][] copy = new string[][] {
        new string[]{"이 컴퓨터 연결", "Rhino 8 · 9에 도구를 함께 설치하고 라이브러리를 연결합니다.\n설치 후 Rhino에서 EVRENO을 실행하세요.", "연결 중…", "연결 완료. Rhino를 다음에 열면 적용됩니다.\n도구 업데이트는 창을 다시 열면 반영됩니다."},
        new string[]{"Connect this computer", "Install tools for Rhino 8 and 9 with one shared library.\nAfter installation, run EVRENO in Rhino.", "Connecting…", "Connected. Available on the next Rhino start.\nReopen a tool to load its synced update."},
        new string[]{"连接此电脑", "为 Rhino 8 和 9 安装工具并连接共享素材库。\n安装后在 Rhino 中运行 EVRENO。", "正在连接…", "已连接。下次启动 Rhino 时生效。\n重新打开工具即可加载同步更新。"}
    };

    public EvrenoSetup() {
        Text = "EVRENO · CONNECT";
        ClientSize = new Size(460, 300);
        // Setting both limits to the current window size makes the form non-resizable.
        MinimumSize = Size;
        MaximumSize = Size;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(245, 246, 247);
        Font = new Font("Segoe UI", 9);
        Controls.Add(new Label { Text = "EVRENO LIBRARY", Font = new Font("Segoe UI", 18, FontStyle.Bold), Location = new Point(20, 18), AutoSize = true });
        Controls.Add(new Label { Text = "POWERED BY DALNEVEX ARCHITECTURE", Location = new Point(22, 58), AutoSize = true, ForeColor = Color.DimGray });
        for (var i = 0; i < 3; i++) {
            var selected = i;
            // The buttons sit at x = 304, 348 and 392, 44 pixels apart. selected copies the loop
            // index so each handler keeps its own value.
            var b = new Button { Text = new string[] { "KR", "EN", "中文" }[i], Size = new Size(40, 26), Location = new Point(304 + i * 44, 20), FlatStyle = FlatStyle.Flat };
            b.Click += (s, e) => { language = selected; RefreshText(); };
            Controls.Add(b);
        }
        Controls.Add(new Label { Text = root, Location = new Point(22, 98), Size = new Size(416, 38), AutoEllipsis = true, ForeColor = Color.DimGray });
        status.Location = new Point(22, 145); status.Size = new Size(416, 70); Controls.Add(status);
        connect.Location = new Point(22, 228); connect.Size = new Size(416, 42); connect.BackColor = Color.FromArgb(22, 38, 42); connect.ForeColor = Color.White; connect.FlatStyle = FlatStyle.Flat; Controls.Add(connect);
        // Install runs on a thread-pool thread so the window keeps responding, and after await the
        // handler is back on the UI thread to set status. The button is disabled meanwhile so a
        // second install cannot start, and it is re-enabled in every case.
        connect.Click += async (s, e) => {
            connect.Enabled = false; status.Text = copy[language][2];
            try { await System.Threading.Tasks.Task.Run(delegate { Install(root); }); status.Text = copy[language][3]; } catch (Exception error) { WriteError(error); status.Text = error.Message; } finally { connect.Enabled = true; }
        };
        RefreshText();
    }

    /// <summary>
    /// Resets the button and status to the chosen language, which also replaces any success or
    /// error message shown in status.
    /// </summary>
    private void RefreshText() {
        connect.Text = copy[language][0];
        status.Text = copy[language][1];
    }

    [STAThread]
    private static int Main(string[] args) {
        // With --silent as the first argument, the install runs without a window and reports
        // through the exit code: 0 on success, 1 on failure.
        if (args.Length > 0 && args[0] == "--silent") {
            try { Install(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)); return 0; }
            catch (Exception error) { WriteError(error); return 1; }
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new EvrenoSetup()); return 0;
    }

    /// <summary>
    /// Overwrites setup-error.txt with the full exception, so the file holds only the latest
    /// failure.
    /// </summary>
    private static void WriteError(Exception error) {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRENO"); Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "setup-error.txt"), error.ToString());
    }

    /// <summary>
    /// Returns uppercase hex with dashes. It is only ever compared with other Hash results, never
    /// with manifest digests.
    /// </summary>
    private static string Hash(string path) {
        using (var hash = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(hash.ComputeHash(stream));
    }

    /// <summary>
    /// The steps run in order and any throw stops the rest. A Rhino version already set up before a
    /// later failure keeps its changes.
    /// </summary>
    private static void Install(string root) {
        if (!File.Exists(Path.Combine(root, "catalog.json"))) throw new IOException("Extract the complete EVRENO LIBRARY COMPACT folder first.");
        PackageUpdater.ValidateSource(root);
        var yak = Path.Combine(root, "evreno-tools-" + PackageVersion + "-rh8_36-win.yak");
        if (!File.Exists(yak)) throw new FileNotFoundException("The supplied EVRENO YAK package is missing.");
        var connected = new List<object>();
        foreach (var major in new int[] { 8, 9 }) {
            var yakPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Rhino " + major, "System", "Yak.exe");
            if (!File.Exists(yakPath)) continue;
            // Both output streams are redirected and read asynchronously before waiting, so a full
            // pipe cannot block Yak while this thread waits. The 120000 ms wait is a two-minute
            // limit.
            var startInfo = new ProcessStartInfo(yakPath, "install \"" + yak + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root };
            using (var process = Process.Start(startInfo)) {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(120000)) throw new IOException("Rhino " + major + " YAK installation timed out. Check the installation before retrying.");
                if (process.ExitCode != 0) throw new IOException("Rhino " + major + " YAK install failed: " + output.Result + " " + error.Result);
            }
            // The folder Yak is expected to install into, under roaming AppData
            // packages\{major}.0\evreno-tools\{version}. Update then requires the release.json
            // there to carry the same version.
            var pluginRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "packages", major + ".0", "evreno-tools", PackageVersion);
            var installed = Path.Combine(pluginRoot, "EVRENO.rhp");
            // The installed plug-in must be byte-identical to the shipped EVRENO.rhp before
            // scripts are updated against it.
            if (!File.Exists(installed) || Hash(installed) != Hash(Path.Combine(root, "EVRENO.rhp"))) throw new IOException("Rhino " + major + " native plug-in verification failed.");
            PackageUpdater.Update(root, pluginRoot);
            // package-channel.json marks pluginRoot as a package install, which makes
            // SyncRoot.Resolve and LocalToolbar use that folder directly. library-link.json
            // records where the library lives.
            AtomicText(Path.Combine(pluginRoot, "package-channel.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, string> { {"mode", "yak"}, {"version", PackageVersion} }));
            AtomicText(Path.Combine(pluginRoot, "library-link.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, string> { {"root", root} }));
            MigrateLegacyRegistration(major, installed, root);
            connected.Add(new Dictionary<string, object> { {"major", major}, {"plugin", installed}, {"changed", true} });
        }
        // Reached when neither Rhino 8 nor Rhino 9 had a Yak.exe under Program Files.
        if (connected.Count == 0) throw new FileNotFoundException("Install Rhino 8.36+ or Rhino 9 before connecting EVRENO.");
        var telemetry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALNEVEX", "Rhino", "Start-Evreno-Usage.py");
        var installedTelemetry = Path.Combine(root, "TOOLBAR", "evreno_usage_startup.py");
        // The startup script is replaced only when both files exist and differ. A one-time copy
        // with the .before-ux77 suffix keeps the first replaced version, because an existing copy
        // is never overwritten.
        if (File.Exists(telemetry) && File.Exists(installedTelemetry) && Hash(telemetry) != Hash(installedTelemetry)) {
            var rollback = telemetry + ".before-ux77"; if (!File.Exists(rollback)) File.Copy(telemetry, rollback);
            AtomicText(telemetry, File.ReadAllText(installedTelemetry));
        }
        SaveLocation(root);
        // The receipt lists each connected Rhino major with its plug-in path and is written beside
        // library-location.json.
        AtomicText(Path.Combine(Path.GetDirectoryName(SyncRoot.ConfigPath), "install-receipt.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object> { {"root", root}, {"rhinos", connected}, {"tools", PackageVersion}, {"channel", "yak"}, {"python", true}, {"verified", true} }));
    }

    /// <summary>
    /// Text counterpart of PackageUpdater.AtomicWrite: it creates the folder, writes a uniquely
    /// named pending file and swaps it in, deleting the pending file if the swap did not happen.
    /// </summary>
    private static void AtomicText(string path, string value) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var pending = path + ".pending-" + Guid.NewGuid().ToString("N");
        try { File.WriteAllText(pending, value); if (File.Exists(path)) File.Replace(pending, path, null); else File.Move(pending, path); }
        finally { if (File.Exists(pending)) File.Delete(pending); }
    }

    /// <summary>
    /// Repoints an existing per-user plug-in registration for this Rhino major from the legacy
    /// plug-in folder to the Yak-installed file. It does nothing when the key is absent, or when
    /// FileName is empty or lies outside the legacy folder. The trailing separator on legacyRoot
    /// stops a sibling folder whose name merely starts the same way from matching.
    /// </summary>
    private static void MigrateLegacyRegistration(int major, string installed, string root) {
        var key = "Software\\McNeel\\Rhinoceros\\" + major + ".0\\Plug-ins\\89991d2b-f768-4a04-bd03-53bd99b48974";
        using (var plugin = Registry.CurrentUser.OpenSubKey(key, true)) {
            if (plugin == null) return;
            var oldFile = Convert.ToString(plugin.GetValue("FileName", ""));
            var legacyRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", major + ".0", "Plug-ins", "EVRENO TOOLS (89991d2b-f768-4a04-bd03-53bd99b48974)") + Path.DirectorySeparatorChar;
            if (string.IsNullOrEmpty(oldFile) || !Path.GetFullPath(oldFile).StartsWith(legacyRoot, StringComparison.OrdinalIgnoreCase)) return;
            var backup = Path.Combine(Path.GetDirectoryName(SyncRoot.ConfigPath), "Backups", "rhino" + major + "-legacy-registration-ux77.json");
            // The original FileName and RuiFile are saved once; later runs keep the first backup.
            if (!File.Exists(backup)) AtomicText(backup, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { {"key", key}, {"fileName", oldFile}, {"ruiFile", plugin.GetValue("RuiFile", "")} }));
            plugin.SetValue("FileName", installed, RegistryValueKind.String);
            // RuiFile gets its path from SyncRoot.LocalToolbar, which for a root without
            // package-channel.json is a per-version local copy of EVRENO.rui.
            plugin.SetValue("RuiFile", SyncRoot.LocalToolbar(root, major.ToString()), RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Writes the location file that SyncRoot.Resolve reads; Resolve uses only its "root" field.
    /// </summary>
    private static void SaveLocation(string root) {
        AtomicText(SyncRoot.ConfigPath, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { {"root", root}, {"channel", "google-drive"} }));
    }
}
