// Stand-in for Rhino's Yak.exe package manager (part of the Rhino host, which no registry serves).
// Only "install <file.yak>": the package, a zip, is extracted into
// ApplicationData/McNeel/Rhinoceros/packages/<N>.0/<name>/<version>/, N from the "Rhino N" folder
// this program sits in, name and version from the package's file name.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

static class Yak {
    static int Main(string[] args) {
        try {
            if (args.Length != 2 || args[0] != "install") throw new ArgumentException("usage: Yak.exe install <file.yak>");
            var rhino = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location))));
            var major = rhino.Substring(rhino.LastIndexOf(' ') + 1);
            // evreno-tools-0.9.17-rh8_36-win.yak: the name runs up to the first part that starts
            // with a digit, which is the version.
            var parts = Path.GetFileNameWithoutExtension(args[1]).Split('-');
            var at = Array.FindIndex(parts, p => p.Length > 0 && char.IsDigit(p[0]));
            if (at < 1) throw new ArgumentException("Package file name has no version: " + args[1]);
            var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "packages", major + ".0", string.Join("-", parts.Take(at)), parts[at]);
            using (var zip = ZipFile.OpenRead(args[1])) {
                foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0)) {
                    var file = Path.Combine(target, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    entry.ExtractToFile(file, true);
                }
            }
            Console.WriteLine("Installed " + parts[at] + " into " + target);
            return 0;
        } catch (Exception error) {
            Console.Error.WriteLine("Yak: " + error.Message);
            return 1;
        }
    }
}
