/*
 * Checks the setup program three ways: through its window created by reflection, as a separate
 * mono process started with --silent inside a prepared library folder, and by direct calls to
 * PackageUpdater.Update and SyncRoot.ReadScript. The static constructor points HOME and the XDG
 * data and config variables into one temp folder. The per-user folders read by Local and Roaming,
 * the setup's error file and Mono's registry therefore all land there. Library builds each source
 * or installed folder with a release.json whose SHA-256 digests come from Digest. Tests then alter
 * files to break those digests, versions or the native plug-in and check how setup reacts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using DALNEVEX.Evreno;
using Xunit;

public class SetupTests {
    // Every folder the setup reads or writes under the user's home points into this temp folder.
    static readonly string Home = Path.Combine(Path.GetTempPath(), "evreno-setup-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The Home field initializer runs before this body, so every variable points into the same
    /// per-run folder.
    /// </summary>
    static SetupTests() { foreach (var name in new[] { "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME" }) Environment.SetEnvironmentVariable(name, Path.Combine(Home, name)); }
    /// <summary>
    /// On Mono these special folders follow XDG_DATA_HOME and XDG_CONFIG_HOME, so both helpers
    /// resolve inside Home.
    /// </summary>
    static string Local(params string[] parts) => Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }.Concat(parts).ToArray());
    static string Roaming(params string[] parts) => Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) }.Concat(parts).ToArray());

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 text, with dashes removed, the form release.json records
    /// for each script.
    /// </summary>
    static string Digest(string text) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }

    // A library or installed package folder: release.json listing the scripts, TOOLBAR/ and EVRENO.rhp.
    static string Library(string version, params string[] scripts) {
        var root = Path.Combine(Home, "folders", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "TOOLBAR"));
        // Each script is given as name=content and split on '=', so neither part may contain
        // another '='; for example a.py=new a writes TOOLBAR/a.py holding new a.
        foreach (var script in scripts) File.WriteAllText(Path.Combine(root, "TOOLBAR", script.Split('=')[0]), script.Split('=')[1]);
        // release.json maps each script name to the digest of its content, so any later change to
        // the file no longer matches its entry.
        File.WriteAllText(Path.Combine(root, "release.json"), "{\"version\":\"" + version + "\",\"scripts\":{" + string.Join(",", scripts.Select(s => "\"" + s.Split('=')[0] + "\":\"" + Digest(s.Split('=')[1]) + "\"")) + "}}");
        File.WriteAllText(Path.Combine(root, "EVRENO.rhp"), "native plug-in");
        return root;
    }

    static int Silent(string library) {
        // The setup executable is copied in as EvrenoSetup.exe and started with that folder as
        // working directory, so the silent run treats the prepared folder as its library; the
        // child inherits the redirected environment variables.
        File.Copy(typeof(PackageUpdater).Assembly.Location, Path.Combine(library, "EvrenoSetup.exe"));
        using (var process = Process.Start(new ProcessStartInfo("mono", "EvrenoSetup.exe --silent") { UseShellExecute = false, WorkingDirectory = library })) { process.WaitForExit(); return process.ExitCode; }
    }

    [Fact]
    public void WindowSwitchesLanguageAndShowsConnectError() {
        // The true argument lets Activator use a non-public constructor of the type found by name
        // in the setup assembly.
        var form = (Form)Activator.CreateInstance(typeof(PackageUpdater).Assembly.GetType("EvrenoSetup"), true);
        form.Show();
        var buttons = form.Controls.OfType<Button>().ToList();
        var connect = buttons.Last();
        // The second and third buttons switch language; the last one is Connect, whose text
        // follows the chosen language.
        buttons[1].PerformClick();
        Assert.Equal("Connect this computer", connect.Text);
        buttons[2].PerformClick();
        Assert.Equal("连接此电脑", connect.Text);
        // The setup's own folder, the test output, has no catalog.json.
        connect.PerformClick();
        // Connect stays disabled while its work runs, so events are pumped until it is enabled
        // again or 20 s pass.
        for (var wait = Stopwatch.StartNew(); !connect.Enabled && wait.ElapsedMilliseconds < 20000;) Application.DoEvents();
        Assert.True(connect.Enabled);
        Assert.Contains(form.Controls.OfType<Label>(), label => label.Text == "Extract the complete EVRENO LIBRARY COMPACT folder first.");
        Assert.Contains("Extract the complete", File.ReadAllText(Local("EVRENO", "setup-error.txt")));
        form.Close();
    }

    [Fact]
    public void SilentInstallConnectsRhinoAndMigratesLegacyRegistration() {
        var library = Library("0.9.17", "DALNEVEX_Details.py=print(1)");
        File.WriteAllText(Path.Combine(library, "catalog.json"), "{}");
        File.WriteAllText(Path.Combine(library, "EVRENO.rui"), "<RhinoUI/>");
        File.WriteAllText(Path.Combine(library, "TOOLBAR", "evreno_usage_startup.py"), "new usage");
        // The .yak archive holds the plug-in, release.json and the script, matching the installed
        // package checked afterwards.
        using (var yak = ZipFile.Open(Path.Combine(library, "evreno-tools-0.9.17-rh8_36-win.yak"), ZipArchiveMode.Create))
            foreach (var file in new[] { "EVRENO.rhp", "release.json", "TOOLBAR/DALNEVEX_Details.py" }) yak.CreateEntryFromFile(Path.Combine(library, file), file);
        var yakExe = Path.Combine(library, "Rhino 8", "System", "Yak.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(yakExe));
        // A Yak.exe from the test output is placed under Rhino 8/System in the library and marked
        // executable so the child process can start it.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Yak.exe"), yakExe);
        Process.Start("chmod", "+x \"" + yakExe + "\"").WaitForExit();
        var usage = Roaming("DALNEVEX", "Rhino", "Start-Evreno-Usage.py");
        Directory.CreateDirectory(Path.GetDirectoryName(usage));
        // An existing usage startup file, which the install backs up before replacing.
        File.WriteAllText(usage, "old usage");
        var legacy = Roaming("McNeel", "Rhinoceros", "8.0", "Plug-ins", "EVRENO TOOLS (89991d2b-f768-4a04-bd03-53bd99b48974)", "EVRENO.rhp");
        // Mono keeps the current user's registry as XML under HOME; the test process's own HOME is fixed at start.
        var registry = Path.Combine(Home, "HOME", ".mono", "registry", "CurrentUser", "software", "mcneel", "rhinoceros", "8.0", "plug-ins", "89991d2b-f768-4a04-bd03-53bd99b48974", "values.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(registry));
        // The registration starts out pointing at the legacy plug-in path.
        File.WriteAllText(registry, "<values><value name=\"FileName\" type=\"string\">" + legacy + "</value></values>");

        Assert.Equal(0, Silent(library));

        var package = Roaming("McNeel", "Rhinoceros", "packages", "8.0", "evreno-tools", "0.9.17");
        Assert.Equal("print(1)", File.ReadAllText(Path.Combine(package, "TOOLBAR", "DALNEVEX_Details.py")));
        Assert.Contains("\"mode\":\"yak\"", File.ReadAllText(Path.Combine(package, "package-channel.json")));
        // The library path is matched in JSON-escaped form, with each backslash doubled.
        Assert.Contains(library.Replace("\\", "\\\\"), File.ReadAllText(Path.Combine(package, "library-link.json")));
        Assert.Contains("\"channel\":\"google-drive\"", File.ReadAllText(Local("EVRENO", "library-location.json")));
        Assert.Contains("\"major\":8", File.ReadAllText(Local("EVRENO", "install-receipt.json")));
        Assert.Equal("new usage", File.ReadAllText(usage));
        // The old content is kept beside the new file with the .before-ux77 suffix.
        Assert.Equal("old usage", File.ReadAllText(usage + ".before-ux77"));
        Assert.Contains(legacy, File.ReadAllText(Local("EVRENO", "Backups", "rhino8-legacy-registration-ux77.json")));
        // After migration the registration names the installed package's plug-in and the toolbar
        // file placed under local app data.
        Assert.Contains(Path.Combine(package, "EVRENO.rhp"), File.ReadAllText(registry));
        Assert.Contains(Local("EVRENO", "Toolbar", "Rhino8", "EVRENO.rui"), File.ReadAllText(registry));
    }

    [Fact]
    public void SilentInstallOfIncompleteLibraryExitsOneWithError() {
        var library = Library("0.9.17", "DALNEVEX_Details.py=print(1)");
        File.WriteAllText(Path.Combine(library, "catalog.json"), "{}");
        // Overwriting the script breaks its digest in release.json, so the silent run exits with
        // code 1 and names the file in the error.
        File.WriteAllText(Path.Combine(library, "TOOLBAR", "DALNEVEX_Details.py"), "half synced");
        Assert.Equal(1, Silent(library));
        Assert.Contains("Update is incomplete: DALNEVEX_Details.py", File.ReadAllText(Local("EVRENO", "setup-error.txt")));
    }

    [Fact]
    public void UpdateWritesWithinOneVersionAndRefusesUnsafeDestinations() {
        var source = Library("1", "a.py=new a", "b.py=new b");
        var installed = Library("1", "a.py=old a");
        // Source lists a.py and b.py in version 1; the first update returns 3, and a repeat
        // returns 0 since the installed copy then matches.
        Assert.Equal(3, PackageUpdater.Update(source, installed));
        Assert.Equal("new b", File.ReadAllText(Path.Combine(installed, "TOOLBAR", "b.py")));
        Assert.Equal(0, PackageUpdater.Update(source, installed));
        // An installed tool reads back also when the release lists it under palette_scripts.
        var manifest = Path.Combine(installed, "release.json");
        // Renaming the key to palette_scripts checks that reading still finds b.py under that
        // list.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"scripts\"", "\"palette_scripts\""));
        Assert.Equal("new b", SyncRoot.ReadScript(installed, "b.py"));

        var modified = Library("1", "a.py=old a");
        // Editing a.py after its digest was recorded makes the installed copy count as modified,
        // and update refuses it.
        File.WriteAllText(Path.Combine(modified, "TOOLBAR", "a.py"), "edited");
        Assert.Contains("was modified", Assert.Throws<InvalidDataException>(() => PackageUpdater.Update(source, modified)).Message);
        var unlisted = Library("1", "a.py=old a");
        // b.py exists locally but is absent from the installed release.json.
        File.WriteAllText(Path.Combine(unlisted, "TOOLBAR", "b.py"), "mine");
        Assert.Contains("unlisted local file", Assert.Throws<InvalidDataException>(() => PackageUpdater.Update(source, unlisted)).Message);
        Assert.Contains("versions differ", Assert.Throws<InvalidDataException>(() => PackageUpdater.Update(source, Library("2", "a.py=old a"))).Message);
        var native = Library("1", "a.py=old a");
        // A differing EVRENO.rhp blocks the update as well.
        File.WriteAllText(Path.Combine(native, "EVRENO.rhp"), "other build");
        Assert.Contains("Native plug-in", Assert.Throws<InvalidDataException>(() => PackageUpdater.Update(source, native)).Message);

        // b.py cannot be written over a folder of that name, after a.py was already replaced.
        var failing = Library("1", "a.py=old a");
        var release = File.ReadAllText(Path.Combine(failing, "release.json"));
        // A directory named b.py makes that write fail after a.py is replaced; the asserts below
        // show a.py and release.json back at their earlier content.
        Directory.CreateDirectory(Path.Combine(failing, "TOOLBAR", "b.py"));
        Assert.Throws<IOException>(() => PackageUpdater.Update(source, failing));
        Assert.Equal("old a", File.ReadAllText(Path.Combine(failing, "TOOLBAR", "a.py")));
        Assert.Equal(release, File.ReadAllText(Path.Combine(failing, "release.json")));
    }
}
