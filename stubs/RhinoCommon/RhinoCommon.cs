// Stand-in for RhinoCommon, the API of the Rhino host program, which no registry serves. It does
// the host's work in memory with only the members that EVRENO, its example host and its tests use:
// loading a plug-in, settings, commands, Idle, documents, toolbar files, and Python through
// IronPython. It is not Rhino.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Rhino {
    public static class RhinoApp {
        public static event EventHandler Idle;
        public static Version Version { get; } = new Version(8, 36);
        public static UI.ToolbarFileCollection ToolbarFiles { get; } = new UI.ToolbarFileCollection();
        public static void WriteLine(string message) { Console.WriteLine(message); }
        /// <summary>The host's idle loop: raises Idle once.</summary>
        public static void RaiseIdle() { Idle?.Invoke(null, EventArgs.Empty); }

        /// <summary>
        /// Runs a loaded command by its English name (leading _ ! - stripped), or Rhino's own
        /// -ShowToolbar "NAME", which shows that toolbar and succeeds only when an open toolbar file
        /// holds it.
        /// </summary>
        public static bool RunScript(string script, bool echo) {
            var words = script.Trim().Split(new[] { ' ' }, 2);
            var command = words[0].TrimStart('_', '!', '-');
            if (command.Equals("ShowToolbar", StringComparison.OrdinalIgnoreCase)) {
                var name = words.Length > 1 ? words[1].Split('"').ElementAtOrDefault(1) : null;
                var toolbars = Enumerable.Range(0, ToolbarFiles.Count).Select(i => ToolbarFiles[i].GetGroup(name)).Where(g => g != null).ToList();
                foreach (var toolbar in toolbars) toolbar.Visible = true;
                return toolbars.Count > 0;
            }
            if (!Commands.Command.Loaded.TryGetValue(command, out var loaded)) { WriteLine("Unknown command: " + command); return false; }
            return loaded.Run(RhinoDoc.ActiveDoc) == Commands.Result.Success;
        }
    }

    public class DocumentEventArgs : EventArgs {
        public RhinoDoc Document { get; }
        public DocumentEventArgs(RhinoDoc document) { Document = document; }
    }

    public class RhinoDoc {
        static uint count;
        public static RhinoDoc ActiveDoc { get; private set; }
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public uint RuntimeSerialNumber { get; } = ++count;
        /// <summary>Opens a new document and makes it the active one.</summary>
        public static RhinoDoc New() { return ActiveDoc = new RhinoDoc(); }
        public void Close() {
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            if (ActiveDoc == this) ActiveDoc = null;
        }
    }

    public class PersistentSettings {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public int GetInteger(string key, int defaultValue) { return values.TryGetValue(key, out var value) ? (int)value : defaultValue; }
        public bool GetBool(string key, bool defaultValue) { return values.TryGetValue(key, out var value) ? (bool)value : defaultValue; }
        public void SetBool(string key, bool value) { values[key] = value; }
    }
}

namespace Rhino.PlugIns {
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn {
        public PersistentSettings Settings { get; } = new PersistentSettings();
        public virtual PlugInLoadTime LoadTime { get { return PlugInLoadTime.WhenNeeded; } }
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) { return LoadReturnCode.Success; }
        protected virtual void OnShutdown() { }

        /// <summary>
        /// Loads a plug-in assembly as Rhino does: its PlugIn subclass and every public Command
        /// subclass are created, then OnLoad is called. Throws when OnLoad fails.
        /// </summary>
        public static PlugIn Load(Assembly assembly) {
            var types = assembly.GetExportedTypes().Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => typeof(PlugIn).IsAssignableFrom(t)));
            foreach (var type in types.Where(t => typeof(Commands.Command).IsAssignableFrom(t))) {
                var command = (Commands.Command)Activator.CreateInstance(type);
                Commands.Command.Loaded[command.EnglishName] = command;
            }
            string error = null;
            if (plugIn.OnLoad(ref error) != LoadReturnCode.Success) throw new InvalidOperationException("Plug-in failed to load: " + error);
            return plugIn;
        }
        public void Shutdown() { OnShutdown(); }
    }
}

namespace Rhino.Commands {
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive, Scripted }

    public abstract class Command {
        internal static readonly Dictionary<string, Command> Loaded = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc) { return RunCommand(doc, RunMode.Scripted); }
    }
}

namespace Rhino.DocObjects {
    public class ObjectAttributes {
        readonly List<int> groups = new List<int>();
        public int GroupCount { get { return groups.Count; } }
        public void AddToGroup(int groupIndex) { if (!groups.Contains(groupIndex)) groups.Add(groupIndex); }
    }
    public class RhinoObject { public ObjectAttributes Attributes { get; } = new ObjectAttributes(); }
    public class InstanceObject : RhinoObject { }
}

namespace Rhino.UI {
    public class ToolbarFile {
        readonly ToolbarFileCollection owner;
        public string Path { get; }
        readonly List<ToolbarGroup> toolbars;
        internal ToolbarFile(ToolbarFileCollection owner, string path) {
            this.owner = owner; Path = path;
            // The toolbars of an RUI file, named by each tool_bar's English text; none shown yet.
            toolbars = XDocument.Load(path).Descendants("tool_bar").Select(t => new ToolbarGroup { Name = (string)t.Element("text")?.Element("locale_1033") }).ToList();
        }
        public ToolbarGroup GetGroup(string name) { return toolbars.FirstOrDefault(t => t.Name == name); }
        public bool Close(bool prompt) { return owner.Files.Remove(this); }
    }

    public class ToolbarGroup {
        public string Name { get; internal set; }
        public bool Visible { get; set; }
    }

    public class ToolbarFileCollection {
        internal readonly List<ToolbarFile> Files = new List<ToolbarFile>();
        public int Count { get { return Files.Count; } }
        public ToolbarFile this[int index] { get { return Files[index]; } }
        public ToolbarFile FindByPath(string path) { return Files.FirstOrDefault(f => string.Equals(System.IO.Path.GetFullPath(f.Path), System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)); }
        public ToolbarFile Open(string path) {
            var file = FindByPath(path);
            if (file == null) Files.Add(file = new ToolbarFile(this, path));
            return file;
        }
    }
}

namespace Rhino.Runtime {
    /// <summary>One Python engine and scope, run through IronPython; print goes to the command line.</summary>
    public class PythonScript {
        readonly Microsoft.Scripting.Hosting.ScriptEngine engine = IronPython.Hosting.Python.CreateEngine();
        readonly Microsoft.Scripting.Hosting.ScriptScope scope;
        PythonScript() { IronPython.Hosting.Python.GetSysModule(engine).SetVariable("stdout", new CommandLine()); scope = engine.CreateScope(); }
        /// <summary>Python's sys.stdout: print writes to the command line as it is at that moment.</summary>
        public class CommandLine { public void write(string text) { Console.Out.Write(text); } public void flush() { } }
        public static PythonScript Create() { return new PythonScript(); }
        public void SetVariable(string name, object value) { scope.SetVariable(name, value); }
        public bool ExecuteScript(string script) {
            try { engine.CreateScriptSourceFromString(script, Microsoft.Scripting.SourceCodeKind.Statements).Execute(scope); return true; }
            catch (Exception error) { RhinoApp.WriteLine(engine.GetService<Microsoft.Scripting.Hosting.ExceptionOperations>().FormatException(error)); return false; }
        }
    }
}
