// Does Rhino's part for EVRENO.rhp through the RhinoCommon stand-in: loads the plug-in named on the
// command line, lets Idle run without and then with an active document, runs each line of standard
// input as a command, then closes the document and shuts the plug-in down.
using System;
using System.Reflection;
using Rhino;
using Rhino.PlugIns;

static class RhinoHost {
    static int Main(string[] args) {
        if (args.Length != 1) { Console.Error.WriteLine("usage: mono RhinoHost.exe path/to/EVRENO.rhp < commands"); return 2; }
        var plugIn = PlugIn.Load(Assembly.LoadFrom(args[0]));
        RhinoApp.RaiseIdle();
        var doc = RhinoDoc.New();
        RhinoApp.RaiseIdle();
        for (string line; (line = Console.ReadLine()) != null;)
            if (line.Trim().Length > 0) RhinoApp.WriteLine(line + ": " + (RhinoApp.RunScript(line, true) ? "done" : "failed"));
        doc.Close();
        plugIn.Shutdown();
        return 0;
    }
}
