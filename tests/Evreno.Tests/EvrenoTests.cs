/*
 * Tests the EVRENO plug-in inside the in-memory Rhino host. Each test loads the plug-in assembly
 * with PlugIn.Load, which registers its commands in a table shared by all tests. It then drives
 * the plug-in through RhinoApp.RunScript, RhinoApp.RaiseIdle, and documents it opens and closes.
 * The static constructor moves the per-user data folders into a fresh temp folder. Library writes
 * a throwaway tool library and points the library-location config at it. Captured swaps
 * Console.Out while an action runs, so text from commands and from Python print can be asserted
 * on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DALNEVEX.Evreno;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Xunit;

public class EvrenoTests {
    // LocalApplicationData and ApplicationData point into this temp folder, never the real home.
    static readonly string Home = Path.Combine(Path.GetTempPath(), "evreno-rhino-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A static constructor runs before any test in the class, so every folder lookup, including
    /// those in SyncRoot, already sees these variables. On Unix, .NET resolves LocalApplicationData
    /// from XDG_DATA_HOME and ApplicationData from XDG_CONFIG_HOME.
    /// </summary>
    static EvrenoTests() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "roaming"));
    }
    /// <summary>
    /// For example, Local("EVRENO", "Toolbar", "Rhino8", "EVRENO.rui") gives that relative path
    /// under the redirected LocalApplicationData.
    /// </summary>
    static string Local(params string[] parts) => Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }.Concat(parts).ToArray());

    // A library folder with catalog.json and TOOLBAR/, made the one that library-location.json names.
    static string Library(params string[] scripts) {
        // A new GUID folder per call keeps each test's library apart from the libraries of earlier
        // tests.
        var root = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "TOOLBAR"));
        File.WriteAllText(Path.Combine(root, "catalog.json"), "{}");
        // Arguments alternate file name and content, so Library("a.py", "print('a')") writes
        // TOOLBAR/a.py holding print('a').
        for (var i = 0; i < scripts.Length; i += 2) File.WriteAllText(Path.Combine(root, "TOOLBAR", scripts[i]), scripts[i + 1]);
        Directory.CreateDirectory(Path.GetDirectoryName(SyncRoot.ConfigPath));
        // Later calls overwrite the config, so only the newest library is the configured one.
        File.WriteAllText(SyncRoot.ConfigPath, "{\"root\":\"" + root + "\"}");
        return root;
    }

    // What the action writes to the command line.
    static string Captured(Action action) {
        var output = new StringWriter();
        // Console.Out is restored in finally, so a failing assertion inside the action cannot
        // leave later output going into this writer.
        var console = Console.Out;
        Console.SetOut(output);
        try { action(); } finally { Console.SetOut(console); }
        return output.ToString();
    }

    static string Run(params string[] commands) {
        // The command text is passed as the assertion message, so a failing run reports which
        // command failed.
        return Captured(() => { foreach (var command in commands) Assert.True(RhinoApp.RunScript(command, false), command); });
    }

    [Fact]
    public void LoadConfiguresSelectionColors() {
        var plugIn = PlugIn.Load(typeof(EvrenoPlugIn).Assembly);
        Assert.Equal(PlugInLoadTime.AtStartup, plugIn.LoadTime);
        Assert.Equal(-10163, SelectionColors.GroupColor.ToArgb());
        Assert.Equal(-14628427, SelectionColors.BlockColor.ToArgb());
        // The default of true means this assertion passes only if loading actually stored false
        // under SelectionColors.
        Assert.False(plugIn.Settings.GetBool("SelectionColors", true));
        plugIn.Shutdown();
    }

    [Fact]
    public void StartupTidyUpReplacesStaleToolbarOnce() {
        // The same toolbar file sits in three places: the installed copy, a stale copy in the
        // local Rhino8 toolbar folder, and an unrelated copy elsewhere under Home.
        var installed = Path.Combine(EvrenoPlugIn.InstalledRoot, "EVRENO.rui");
        var stale = Local("EVRENO", "Toolbar", "Rhino8", "EVRENO.rui");
        var elsewhere = Path.Combine(Home, "EVRENO.rui");
        Directory.CreateDirectory(Path.GetDirectoryName(stale));
        File.Copy(installed, stale, true);
        File.Copy(installed, elsewhere, true);
        RhinoApp.ToolbarFiles.Open(stale);
        RhinoApp.ToolbarFiles.Open(elsewhere);
        var plugIn = PlugIn.Load(typeof(EvrenoPlugIn).Assembly);
        // No document is open yet, and this first Idle must leave the stale file open.
        RhinoApp.RaiseIdle();
        Assert.NotNull(RhinoApp.ToolbarFiles.FindByPath(stale));

        var doc = RhinoDoc.New();
        // Once a document exists, the next Idle does the tidy-up. It closes the stale copy, keeps
        // the unrelated one, opens the installed file, shows EVRENO OUTPUT, records the setting
        // and prints the banner.
        var output = Captured(RhinoApp.RaiseIdle);
        Assert.Null(RhinoApp.ToolbarFiles.FindByPath(stale));
        Assert.NotNull(RhinoApp.ToolbarFiles.FindByPath(elsewhere));
        Assert.NotNull(RhinoApp.ToolbarFiles.FindByPath(installed));
        Assert.True(RhinoApp.ToolbarFiles.FindByPath(installed).GetGroup("EVRENO OUTPUT").Visible);
        Assert.True(plugIn.Settings.GetBool("QuickToolbarIntroducedUX72", false));
        Assert.Contains("EVRENO TOOLS · POWERED BY DALNEVEX ARCHITECTURE", output);

        // Once the setting is set, the reopened toolbar file's toolbars are not shown again.
        RhinoApp.ToolbarFiles.FindByPath(installed).Close(false);
        // Each PlugIn instance has its own PersistentSettings, so the reloaded plug-in starts
        // without the flag, and the flag is set here by hand.
        plugIn = PlugIn.Load(typeof(EvrenoPlugIn).Assembly);
        plugIn.Settings.SetBool("QuickToolbarIntroducedUX72", true);
        RhinoApp.RaiseIdle();
        Assert.False(RhinoApp.ToolbarFiles.FindByPath(installed).GetGroup("EVRENO TOOLS").Visible);
        doc.Close();
    }

    [Fact]
    public void ToolCommandRunsItsScriptWithVariables() {
        PlugIn.Load(typeof(EvrenoPlugIn).Assembly);
        // The stairs command is expected to set DALNEVEX_DETAIL_TOOL to 2, leave DALNEVEX_FAB_MODE
        // as None, and pass the library root and the script path as __file__. Print joins these
        // with spaces.
        var root = Library("DALNEVEX_Details.py", "print(DALNEVEX_DETAIL_TOOL, DALNEVEX_FAB_MODE, EVRENO_ROOT, __file__)");
        var doc = RhinoDoc.New();
        Assert.Contains("2 None " + root + " " + Path.Combine(root, "TOOLBAR", "DALNEVEX_Details.py"), Run("_EvrenoStairs"));
        doc.Close();
    }

    [Fact]
    public void EnginesAreKeptPerDocumentScriptAndModeUntilTheDocumentCloses() {
        PlugIn.Load(typeof(EvrenoPlugIn).Assembly);
        // The script keeps a counter in its own globals, so the printed number shows whether an
        // engine was reused.
        Library("DALNEVEX_Details.py", "runs = globals().get('runs', 0) + 1\nprint('run', runs)");
        var doc = RhinoDoc.New();
        // The second EvrenoStairs continues at run 2 in the same engine. EvrenoPipe runs the same
        // script file yet starts at run 1, so it gets a separate engine.
        Assert.Equal(new[] { "run 1", "run 2", "run 1" }, Run("EvrenoStairs", "EvrenoStairs", "EvrenoPipe").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        doc.Close();
        doc = RhinoDoc.New();
        // After the first document closes, a new document starts again at run 1.
        Assert.Equal("run 1", Run("EvrenoStairs").Trim());
        doc.Close();
    }

    [Fact]
    public void KindNamesBlocksGroupsAndObjects() {
        var grouped = new RhinoObject();
        grouped.Attributes.AddToGroup(0);
        var block = new InstanceObject();
        block.Attributes.AddToGroup(0);
        // An instance that is also grouped still counts as BLOCK, so the block check comes before
        // the group check.
        Assert.Equal("BLOCK", SelectionColors.Kind(block));
        Assert.Equal("GROUP", SelectionColors.Kind(grouped));
        Assert.Equal("OBJECT", SelectionColors.Kind(new RhinoObject()));
        Assert.Equal("OBJECT", SelectionColors.Kind(null));
    }

    [Fact]
    public void ResolveKeepsToPackagesAndCompleteLibraries() {
        var installed = Path.Combine(Home, "installed-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(installed);
        var library = Library();
        // The installed folder has no package-channel.json, so the configured library wins.
        Assert.Equal(library, SyncRoot.Resolve(installed));
        File.WriteAllText(Path.Combine(installed, "package-channel.json"), "{}");
        // With package-channel.json present, the installed folder is kept even though a library is
        // configured.
        Assert.Equal(installed, SyncRoot.Resolve(installed));
        File.Delete(Path.Combine(installed, "package-channel.json"));
        // A library without TOOLBAR is incomplete, and Resolve falls back to the installed folder.
        Directory.Delete(Path.Combine(library, "TOOLBAR"));
        Assert.Equal(installed, SyncRoot.Resolve(installed));
        // Malformed config JSON also falls back to the installed folder rather than throwing.
        File.WriteAllText(SyncRoot.ConfigPath, "{ not json");
        Assert.Equal(installed, SyncRoot.Resolve(installed));
    }

    [Fact]
    public void ReadScriptChecksTheReleaseAndCommandsReportFailures() {
        // a.py starts with a byte-order mark, which ReadScript strips before returning the text.
        var root = Library("a.py", "\uFEFFprint('a')", "b.py", "print('b')");
        Assert.Equal("print('a')", SyncRoot.ReadScript(root, "a.py"));
        Assert.Throws<ArgumentException>(() => SyncRoot.ReadScript(root, "../a.py"));
        string digest;
        // The digest is uppercase hex SHA-256 of the bytes on disk, BOM included, as release.json
        // expects.
        using (var sha = System.Security.Cryptography.SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(root, "TOOLBAR", "a.py")))).Replace("-", "");
        // The entry for b.py cannot match its bytes, so reading b.py reports an incomplete update.
        File.WriteAllText(Path.Combine(root, "release.json"), "{\"scripts\":{\"a.py\":\"" + digest + "\",\"b.py\":\"00\"}}");
        Assert.Equal("print('a')", SyncRoot.ReadScript(root, "a.py"));
        Assert.Contains("update is incomplete", Assert.Throws<IOException>(() => SyncRoot.ReadScript(root, "b.py")).Message);
        // Digests listed under palette_scripts are accepted as well as those under scripts.
        File.WriteAllText(Path.Combine(root, "release.json"), "{\"palette_scripts\":{\"a.py\":\"" + digest + "\"}}");
        Assert.Equal("print('a')", SyncRoot.ReadScript(root, "a.py"));
        // This script exists but is absent from release.json, so EvrenoStairs must refuse it
        // without running it. The output therefore never shows "unlisted".
        File.WriteAllText(Path.Combine(root, "TOOLBAR", "DALNEVEX_Details.py"), "print('unlisted')");
        PlugIn.Load(typeof(EvrenoPlugIn).Assembly);
        var doc = RhinoDoc.New();
        var output = Captured(() => {
            Assert.False(RhinoApp.RunScript("EvrenoStairs", false));
            Assert.False(RhinoApp.RunScript("EvrenoPrint", false));
        });
        doc.Close();
        Assert.Contains("EVRENO: EVRENO tool is not listed in this release.", output);
        Assert.DoesNotContain("unlisted", output);
        Assert.Contains("EVRENO file missing: " + Path.Combine(root, "TOOLBAR", "DALNEVEX_Fabrication.py"), output);
    }

    [Fact]
    public void LocalToolbarCopiesOnlyWhenTheInstalledFileIsNewer() {
        // Each test uses a fresh folder, so the file times set below affect only this test.
        var root = Path.Combine(Home, "toolbar-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "EVRENO.rui"), "first");
        var local = SyncRoot.LocalToolbar(root, "9");
        Assert.Equal(Local("EVRENO", "Toolbar", "Rhino9", "EVRENO.rui"), local);
        File.WriteAllText(local, "local edit");
        // The local copy is dated an hour ahead, making it newer than the installed file written
        // next.
        File.SetLastWriteTimeUtc(local, DateTime.UtcNow.AddHours(1));
        File.WriteAllText(Path.Combine(root, "EVRENO.rui"), "second");
        Assert.Equal("local edit", File.ReadAllText(SyncRoot.LocalToolbar(root, "9")));
        // Now the installed file is dated two hours ahead, and LocalToolbar copies it over the
        // local edit.
        File.SetLastWriteTimeUtc(Path.Combine(root, "EVRENO.rui"), DateTime.UtcNow.AddHours(2));
        Assert.Equal("second", File.ReadAllText(SyncRoot.LocalToolbar(root, "9")));
        // For a package install, LocalToolbar returns the installed path itself instead of a local
        // copy.
        File.WriteAllText(Path.Combine(root, "package-channel.json"), "{}");
        Assert.Equal(Path.Combine(root, "EVRENO.rui"), SyncRoot.LocalToolbar(root, "9"));
    }
}
