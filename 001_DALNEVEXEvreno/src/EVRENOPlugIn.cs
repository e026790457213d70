/*
 * Registers a Rhino plug-in that loads at startup and runs a set of commands, each of which
 * executes a Python script from a resolved library folder. Once an active document exists, the
 * plug-in tidies its toolbar files and shows three panels the first time it runs. Each command
 * passes a script name and a mode string to Loader.Open. Loader.Open keeps one cached Python
 * engine per document, script and mode, and those engines are dropped when their document closes.
 * SyncRoot decides which root folder the scripts come from, and it checks each script's SHA-256
 * against a release manifest before the script runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace DALNEVEX.Evreno
{
    [System.Runtime.InteropServices.Guid("89991d2b-f768-4a04-bd03-53bd99b48974")]
    public class EvrenoPlugIn : PlugIn
    {
        /// <summary>
        /// Set by the constructor, so it stays null until Rhino creates the plug-in;
        /// SelectionColors.Configure checks for that null before writing settings.
        /// </summary>
        public static EvrenoPlugIn Instance { get; private set; }
        public EvrenoPlugIn() { Instance = this; }
        /// <summary>
        /// The folder holding this assembly, which is used both as the fallback root and as the
        /// place to look for the package marker.
        /// </summary>
        public static string InstalledRoot
        {
            get { return Path.GetDirectoryName(typeof(EvrenoPlugIn).Assembly.Location); }
        }
        /// <summary>
        /// Resolved again on every read, so edits to the location config or the manifest files take
        /// effect without reloading.
        /// </summary>
        public static string Root
        {
            get { return SyncRoot.Resolve(InstalledRoot); }
        }
        /// <summary>
        /// Loading at startup makes OnLoad run when Rhino starts, not when a command is first used.
        /// </summary>
        public override PlugInLoadTime LoadTime { get { return PlugInLoadTime.AtStartup; } }
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                // Toolbar work waits for the Idle event because an active document may not exist
                // yet while OnLoad runs; Started removes this handler itself.
                RhinoApp.Idle += Started;
                // The stored integers are packed ARGB values that Configure turns into colours.
                SelectionColors.Configure(false, Settings.GetInteger("GroupColor", -10163), Settings.GetInteger("BlockColor", -14628427));
                return LoadReturnCode.Success;
            }
            catch (Exception ex) { errorMessage = ex.Message; return LoadReturnCode.ErrorShowDialog; }
        }
        /// <summary>
        /// Closes EVRENO toolbars opened from the local or cloud folders and makes sure the
        /// installed one is open.
        /// </summary>
        public static void NormalizeToolbar()
        {
            // Every toolbar the plug-in owns should end up as this one file next to the assembly;
            // if the file is missing, nothing is closed.
            string canonical = Path.Combine(InstalledRoot, "EVRENO.rui");
            if (!File.Exists(canonical)) return;
            // The trailing separator keeps the prefix test in the loop from matching sibling
            // folders, so "Toolbar" does not match "ToolbarOld".
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRENO", "Toolbar") + Path.DirectorySeparatorChar;
            // The folder depends on the running major version; for Rhino 8 the segment is "8.0".
            string cloud = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "packages", RhinoApp.Version.Major + ".0", "evreno-tools") + Path.DirectorySeparatorChar;
            var remove = new List<string>();
            for (int i = 0; i < RhinoApp.ToolbarFiles.Count; i++)
            {
                string path = RhinoApp.ToolbarFiles[i].Path;
                if (string.IsNullOrEmpty(path)) continue;
                string name = Path.GetFileName(path);
                // Only files named EVRENO.rui, or files whose names start with EVRENO-UX, are
                // considered; other toolbars are never touched.
                if (!name.Equals("EVRENO.rui", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("EVRENO-UX", StringComparison.OrdinalIgnoreCase)) continue;
                // The raw path is what gets stored, because FindByPath below is called with that
                // same string.
                if (Path.GetFullPath(path).StartsWith(local, StringComparison.OrdinalIgnoreCase) || Path.GetFullPath(path).StartsWith(cloud, StringComparison.OrdinalIgnoreCase)) remove.Add(path);
            }
            // If the only matching toolbar is the installed file itself, everything is already in
            // order and closing it would be wasted work.
            if (remove.Count == 1 && remove[0].Equals(canonical, StringComparison.OrdinalIgnoreCase)) return;
            foreach (string path in remove)
            {
                var stale = RhinoApp.ToolbarFiles.FindByPath(path);
                if (stale != null) stale.Close(false);
            }
            // This reopens the installed file whether it was just closed in the loop or no
            // matching toolbar had been open at all.
            if (RhinoApp.ToolbarFiles.FindByPath(canonical) == null)
                RhinoApp.ToolbarFiles.Open(canonical);
        }
        protected override void OnShutdown() { SelectionColors.Disable(); base.OnShutdown(); }
        void Started(object sender, EventArgs e)
        {
            // With no active document the handler stays subscribed, so the check repeats on the
            // next idle pass.
            if (RhinoDoc.ActiveDoc == null) return;
            // Unsubscribing before the work means a throw from a later step cannot make this run
            // again on every idle pass.
            RhinoApp.Idle -= Started;
            try { NormalizeToolbar(); }
            catch (Exception ex) { RhinoApp.WriteLine("EVRENO toolbar: " + ex.Message); }
            if (!Settings.GetBool("QuickToolbarIntroducedUX72", false))
            {
                bool opened = true;
                foreach (var panel in new string[] { "EVRENO TOOLS", "EVRENO DETAILS", "EVRENO OUTPUT" })
                    opened = RhinoApp.RunScript("_-ShowToolbar \"" + panel + "\" _Enter", false) && opened;
                // The flag is saved only when all three panels opened, so a partial failure leads
                // to another attempt at the next start.
                if (opened) Settings.SetBool("QuickToolbarIntroducedUX72", true);
            }
            RhinoApp.WriteLine("EVRENO TOOLS · POWERED BY DALNEVEX ARCHITECTURE · WWW.DALNEVEX.EXAMPLE");
        }
    }

    public static class Loader
    {
        /// <summary>
        /// The keys have the form "serial/script/mode", where serial is the document's runtime
        /// serial number; DocumentClosed depends on that prefix.
        /// </summary>
        static readonly Dictionary<string, PythonScript> Engines = new Dictionary<string, PythonScript>();
        /// <summary>
        /// The close handler is attached when Loader is first touched, which happens no later than
        /// the first call to Open.
        /// </summary>
        static Loader() { RhinoDoc.CloseDocument += DocumentClosed; }
        static void DocumentClosed(object sender, DocumentEventArgs e)
        {
            // The trailing slash stops the prefix for document 3 from also matching keys that
            // belong to document 31.
            string prefix = e.Document.RuntimeSerialNumber + "/";
            var keys = new List<string>();
            foreach (string key in Engines.Keys) if (key.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(key);
            // Keys are collected first and removed afterwards, because removing entries from a
            // Dictionary while enumerating its Keys throws.
            foreach (string key in keys) Engines.Remove(key);
        }
        public static Result Open(RhinoDoc doc, string filename, string mode = null)
        {
            // A null document returns Nothing rather than Failure.
            if (doc == null) return Result.Nothing;
            string root = EvrenoPlugIn.Root, path = Path.Combine(root, "TOOLBAR", filename);
            if (!File.Exists(path)) { RhinoApp.WriteLine("EVRENO file missing: " + path); return Result.Failure; }
            try
            {
                // There is one engine per document, script and mode, e.g.
                // "3/DALNEVEX_Details.py/DETAIL:2". A null mode concatenates as empty, giving
                // "3/DALNEVEX_MacroEditor.py/".
                string key = doc.RuntimeSerialNumber + "/" + filename + "/" + mode;
                PythonScript script;
                if (!Engines.TryGetValue(key, out script)) { script = PythonScript.Create(); if (script == null) throw new InvalidOperationException("Rhino Python runtime is unavailable."); Engines[key] = script; }
                // Engines are reused, so every variable is set on every call. Mode flags that do
                // not apply are reset to false or null, and values left by an earlier run do not
                // leak into this one.
                script.SetVariable("__rhino_doc__", doc);
                script.SetVariable("__file__", path);
                script.SetVariable("EVRENO_ROOT", root);
                // True only when the marker sits in the installed folder, whichever root was
                // resolved.
                script.SetVariable("EVRENO_PUBLIC_PACKAGE", File.Exists(Path.Combine(EvrenoPlugIn.InstalledRoot, "package-channel.json")));
                script.SetVariable("DALNEVEX_OPEN_START", mode == "DALNEVEX_OPEN_START");
                script.SetVariable("DALNEVEX_OPEN_RENDER", mode == "DALNEVEX_OPEN_RENDER");
                script.SetVariable("DALNEVEX_USAGE_ONLY", mode == "DALNEVEX_USAGE_ONLY");
                script.SetVariable("DALNEVEX_OPEN_EDITOR", mode == "DALNEVEX_OPEN_EDITOR");
                // For "DETAIL:2", Substring(7) gives "2" and the script receives the integer 2.
                // Text after the colon that is not a number makes int.Parse throw, which the catch
                // turns into Failure.
                script.SetVariable("DALNEVEX_DETAIL_TOOL", mode != null && mode.StartsWith("DETAIL:") ? (object)int.Parse(mode.Substring(7)) : null);
                script.SetVariable("DALNEVEX_FAB_MODE", mode != null && mode.StartsWith("FAB:") ? (object)int.Parse(mode.Substring(4)) : null);
                script.SetVariable("DALNEVEX_MACRO_TAB", mode != null && mode.StartsWith("TAB:") ? (object)int.Parse(mode.Substring(4)) : null);
                // Unlike the numeric modes, this passes the text after the colon unchanged, so
                // "EXCHANGE:copy" becomes "copy".
                script.SetVariable("DALNEVEX_EXCHANGE_ACTION", mode != null && mode.StartsWith("EXCHANGE:") ? mode.Substring(9) : null);
                // ReadScript checks the script against the manifest before anything executes, and
                // an IOException from that check ends up in the catch below as a printed message
                // and Failure.
                return script.ExecuteScript(SyncRoot.ReadScript(root, filename)) ? Result.Success : Result.Failure;
            }
            catch (Exception ex) { RhinoApp.WriteLine("EVRENO: " + ex.Message); return Result.Failure; }
        }
    }

    /// <summary>
    /// Subclasses supply only a script file name and an optional mode; Rhino's run mode is ignored
    /// and everything goes through Loader.Open.
    /// </summary>
    public abstract class ToolCommand : Command
    {
        protected abstract string Script { get; }
        /// <summary>
        /// A null mode gives its own engine key, ending in a bare slash, which is separate from
        /// every moded entry for the same script.
        /// </summary>
        protected virtual string Mode { get { return null; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) { return Loader.Open(doc, Script, Mode); }
    }
    /// <summary>
    /// This shares its script with EvrenoMaterial, EvrenoRender and EvrenoMaterialEditor; the mode
    /// string alone tells them apart and gives each its own cached engine.
    /// </summary>
    public class EvrenoStart : ToolCommand { public override string EnglishName { get { return "EVRENO"; } } protected override string Script { get { return "DALNEVEX_MaterialEditor.py"; } } protected override string Mode { get { return "DALNEVEX_OPEN_START"; } } }
    public class EvrenoMacro : ToolCommand { public override string EnglishName { get { return "EvrenoMacro"; } } protected override string Script { get { return "DALNEVEX_MacroEditor.py"; } } }
    public class EvrenoMaterial : ToolCommand { public override string EnglishName { get { return "EvrenoMaterial"; } } protected override string Script { get { return "DALNEVEX_MaterialEditor.py"; } } }
    public class EvrenoDetails : ToolCommand { public override string EnglishName { get { return "EvrenoDetails"; } } protected override string Script { get { return "DALNEVEX_Details.py"; } } }
    public class EvrenoExchange : ToolCommand { public override string EnglishName { get { return "EvrenoExchange"; } } protected override string Script { get { return "DALNEVEX_Exchange.py"; } } }
    public class EvrenoRender : ToolCommand { public override string EnglishName { get { return "EvrenoRender"; } } protected override string Script { get { return "DALNEVEX_MaterialEditor.py"; } } protected override string Mode { get { return "DALNEVEX_OPEN_RENDER"; } } }
    public class EvrenoFabrication : ToolCommand { public override string EnglishName { get { return "EvrenoFabrication"; } } protected override string Script { get { return "DALNEVEX_Fabrication.py"; } } }
    public class EvrenoMaterialEditor : ToolCommand { public override string EnglishName { get { return "EvrenoMaterialEditor"; } } protected override string Script { get { return "DALNEVEX_MaterialEditor.py"; } } protected override string Mode { get { return "DALNEVEX_OPEN_EDITOR"; } } }
    /// <summary>
    /// The number after "DETAIL:" reaches the script as the integer DALNEVEX_DETAIL_TOOL, here 0.
    /// </summary>
    public class EvrenoMullion : ToolCommand { public override string EnglishName { get { return "EvrenoMullion"; } } protected override string Script { get { return "DALNEVEX_Details.py"; } } protected override string Mode { get { return "DETAIL:0"; } } }
    public class EvrenoPaneling : ToolCommand { public override string EnglishName { get { return "EvrenoPaneling"; } } protected override string Script { get { return "DALNEVEX_Details.py"; } } protected override string Mode { get { return "DETAIL:8"; } } }
    public class EvrenoPipe : ToolCommand { public override string EnglishName { get { return "EvrenoPipe"; } } protected override string Script { get { return "DALNEVEX_Details.py"; } } protected override string Mode { get { return "DETAIL:1"; } } }
    public class EvrenoStairs : ToolCommand { public override string EnglishName { get { return "EvrenoStairs"; } } protected override string Script { get { return "DALNEVEX_Details.py"; } } protected override string Mode { get { return "DETAIL:2"; } } }
    public class EvrenoRamp : ToolCommand { public override string EnglishName { get { return "EvrenoRamp"; } } protected override string Script { get { return "DALNEVEX_Details.py"; } } protected override string Mode { get { return "DETAIL:3"; } } }
    public class EvrenoParking : ToolCommand { public override string EnglishName { get { return "EvrenoParking"; } } protected override string Script { get { return "DALNEVEX_Details.py"; } } protected override string Mode { get { return "DETAIL:4"; } } }
    public class EvrenoBlocks : ToolCommand { public override string EnglishName { get { return "EvrenoBlocks"; } } protected override string Script { get { return "DALNEVEX_Details.py"; } } protected override string Mode { get { return "DETAIL:5"; } } }
    public class EvrenoRoad : ToolCommand { public override string EnglishName { get { return "EvrenoRoad"; } } protected override string Script { get { return "DALNEVEX_Details.py"; } } protected override string Mode { get { return "DETAIL:6"; } } }
    public class EvrenoSubD : ToolCommand { public override string EnglishName { get { return "EvrenoSubD"; } } protected override string Script { get { return "DALNEVEX_Details.py"; } } protected override string Mode { get { return "DETAIL:7"; } } }
    /// <summary>
    /// The number after "FAB:" reaches the script as DALNEVEX_FAB_MODE.
    /// </summary>
    public class EvrenoPrint : ToolCommand { public override string EnglishName { get { return "EvrenoPrint"; } } protected override string Script { get { return "DALNEVEX_Fabrication.py"; } } protected override string Mode { get { return "FAB:0"; } } }
    public class EvrenoNest : ToolCommand { public override string EnglishName { get { return "EvrenoNest"; } } protected override string Script { get { return "DALNEVEX_Fabrication.py"; } } protected override string Mode { get { return "FAB:1"; } } }
    public class EvrenoPlot : ToolCommand { public override string EnglishName { get { return "EvrenoPlot"; } } protected override string Script { get { return "DALNEVEX_Fabrication.py"; } } protected override string Mode { get { return "FAB:2"; } } }
    public class EvrenoCopy : ToolCommand { public override string EnglishName { get { return "EvrenoCopy"; } } protected override string Script { get { return "DALNEVEX_Exchange.py"; } } protected override string Mode { get { return "EXCHANGE:copy"; } } }
    public class EvrenoPaste : ToolCommand { public override string EnglishName { get { return "EvrenoPaste"; } } protected override string Script { get { return "DALNEVEX_Exchange.py"; } } protected override string Mode { get { return "EXCHANGE:paste"; } } }
    /// <summary>
    /// The number after "TAB:" reaches the script as DALNEVEX_MACRO_TAB, here 2.
    /// </summary>
    public class EvrenoViews : ToolCommand { public override string EnglishName { get { return "EvrenoViews"; } } protected override string Script { get { return "DALNEVEX_MacroEditor.py"; } } protected override string Mode { get { return "TAB:2"; } } }
    public class EvrenoUsage : ToolCommand { public override string EnglishName { get { return "EvrenoUsage"; } } protected override string Script { get { return "DALNEVEX_MacroEditor.py"; } } protected override string Mode { get { return "TAB:1"; } } }
    public class EvrenoDisplay : ToolCommand { public override string EnglishName { get { return "EvrenoDisplay"; } } protected override string Script { get { return "DALNEVEX_MacroEditor.py"; } } protected override string Mode { get { return "TAB:3"; } } }

    public static class SelectionColors
    {
        public static bool Enabled { get { return false; } }
        public static Color GroupColor { get; private set; }
        public static Color BlockColor { get; private set; }
        /// <summary>
        /// Stores both colours and writes false to the "SelectionColors" setting, but only when the
        /// plug-in instance already exists.
        /// </summary>
        public static void Configure(bool enabled, int group, int block)
        {
            GroupColor = Color.FromArgb(group);
            BlockColor = Color.FromArgb(block);
            var plugin = EvrenoPlugIn.Instance;
            if (plugin != null) plugin.Settings.SetBool("SelectionColors", false);
        }
        public static void Disable() { }
        /// <summary>
        /// Instances are tested first, so a block instance that belongs to a group is reported as
        /// "BLOCK"; a null object gives "OBJECT".
        /// </summary>
        public static string Kind(RhinoObject obj)
        {
            if (obj is InstanceObject) return "BLOCK";
            return obj != null && obj.Attributes.GroupCount > 0 ? "GROUP" : "OBJECT";
        }
    }

    public static class SyncRoot
    {
        [DataContract]
        public class Location { [DataMember(Name = "root")] public string Root; }
        [DataContract]
        public class Release { [DataMember(Name = "scripts")] public Dictionary<string, string> Scripts; [DataMember(Name = "palette_scripts")] public Dictionary<string, string> PaletteScripts; }
        static T ReadJson<T>(string path)
        {
            // The simple dictionary format lets a plain JSON object such as {"a.py":"<hash>"}
            // deserialize straight into a Dictionary.
            using (var stream = File.OpenRead(path)) return (T)new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(stream);
        }
        public static string ConfigPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRENO", "library-location.json"); }
        }
        public static string Resolve(string installedRoot, string configPath = null)
        {
            // Public package-channel bundles are self-contained by contract.
            // They must not pick up an external library root.
            string packageMarker = Path.Combine(installedRoot, "package-channel.json");
            // The check runs before the config is read, so the config file is never opened for a
            // package install.
            if (File.Exists(packageMarker)) return installedRoot;
            // Keep detection conservative: a stale pointer or deleted cloud
            // folder must never redirect the canonical toolbar to a ghost path.
            string config = configPath ?? ConfigPath;
            try
            {
                if (File.Exists(config))
                {
                    // This read is inside the try because a malformed or unreadable file raises
                    // one of the exception types caught below.
                    var location = ReadJson<Location>(config);
                    if (!string.IsNullOrWhiteSpace(location.Root))
                    {
                        // A relative root is resolved against the process's current directory.
                        string candidate = Path.GetFullPath(location.Root);
                        // A candidate is accepted only if it has both catalog.json and a TOOLBAR
                        // folder; otherwise the installed root is used.
                        if (File.Exists(Path.Combine(candidate, "catalog.json")) && Directory.Exists(Path.Combine(candidate, "TOOLBAR"))) return candidate;
                    }
                }
            }
            catch (IOException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (UnauthorizedAccessException) { }
            catch (SerializationException) { }
            // This is reached both when the pointer is missing or rejected and after any of the
            // caught exceptions; other exception types propagate to the caller.
            return installedRoot;
        }
        public static string ReadScript(string root, string filename)
        {
            // A name that carries any directory part, such as "sub/x.py", is rejected, so reads
            // stay inside root's TOOLBAR folder.
            if (Path.GetFileName(filename) != filename) throw new ArgumentException("Invalid tool filename");
            // The bytes are read once, so the bytes that are hashed are the same bytes that are
            // returned for execution.
            byte[] bytes = File.ReadAllBytes(Path.Combine(root, "TOOLBAR", filename));
            string manifest = Path.Combine(root, "release.json");
            // Without a manifest, no hash check is made and the file is returned as read.
            if (File.Exists(manifest))
            {
                var release = ReadJson<Release>(manifest);
                string expected;
                // A tool may be listed under "scripts" or "palette_scripts"; a name in both takes the
                // palette_scripts hash, as the setup's updater does. A manifest with neither lists no tools.
                if ((release.PaletteScripts == null || !release.PaletteScripts.TryGetValue(filename, out expected)) && (release.Scripts == null || !release.Scripts.TryGetValue(filename, out expected)))
                    throw new IOException("EVRENO tool is not listed in this release.");
                string actual;
                // The result is 64 lowercase hex characters with the dashes removed; the
                // comparison below also ignores case.
                using (var sha = System.Security.Cryptography.SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("EVRENO update is incomplete. Finish syncing or reinstall this package, then reopen the tool.");
            }
            // Encoding.GetString keeps a leading byte-order mark as the character U+FEFF, so it is
            // trimmed before the script runs.
            return System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        }
        // Keep evreno-tools plug-in folder clean (supported files only); private UI lives in LocalApplicationData.
        public static string LocalToolbar(string root, string rhinoMajor)
        {
            string installed = Path.Combine(root, "EVRENO.rui");
            // Package installs use the installed file directly and never copy anything.
            if (File.Exists(Path.Combine(root, "package-channel.json"))) return installed;
            // For rhinoMajor "8" the folder is ...\EVRENO\Toolbar\Rhino8, which lies under the
            // local prefix that NormalizeToolbar closes toolbars from.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRENO", "Toolbar", "Rhino" + rhinoMajor);
            Directory.CreateDirectory(directory);
            string local = Path.Combine(directory, "EVRENO.rui");
            // The copy is refreshed only when it is missing or older than the installed file; the
            // overwrite flag allows it to replace an existing copy.
            if (!File.Exists(local) || File.GetLastWriteTimeUtc(installed) > File.GetLastWriteTimeUtc(local))
                File.Copy(installed, local, true);
            return local;
        }
    }
}
