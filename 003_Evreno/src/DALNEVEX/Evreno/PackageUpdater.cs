/*
 * Copies a verified release of tool scripts from an extracted source folder into an installed
 * plug-in folder, and rolls back if writing fails. Each folder describes its scripts in
 * release.json, where the "scripts" and "palette_scripts" maps give a SHA-256 hex digest for each
 * file under TOOLBAR. Update checks four things before touching any file: the source matches its
 * own manifest, both manifests carry the same version, the native plug-in files are identical, and
 * the installed scripts still match the old manifest. Only then does it snapshot and overwrite
 * files, writing release.json last and re-checking the destination. A failure while writing
 * restores the snapshot in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace DALNEVEX.Evreno {
    // Verifies a complete tool update outside Rhino before replacing local files.
    public static class PackageUpdater {
        /// <summary>
        /// Parses root/release.json into nested dictionaries. JavaScriptSerializer turns JSON
        /// objects into Dictionary&lt;string, object&gt;, and Scripts relies on that when it casts
        /// each section. A missing file throws from File.ReadAllText.
        /// </summary>
        private static Dictionary<string, object> ReadManifest(string root) {
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "release.json")));
        }

        /// <summary>
        /// Returns the SHA-256 of the bytes as lowercase hex without dashes, 64 characters long,
        /// which is the form the manifest values are compared against.
        /// </summary>
        private static string Digest(byte[] bytes) {
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Merges both manifest sections into one case-insensitive map from bare file name to
        /// expected digest. An absent section is skipped, but a section that is not a JSON object
        /// throws. A name present in both sections ends up with the palette_scripts digest, because
        /// that section is read second.
        /// </summary>
        private static Dictionary<string, string> Scripts(Dictionary<string, object> release) {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var section in new string[] { "scripts", "palette_scripts" }) {
                object raw;
                if (!release.TryGetValue(section, out raw)) continue;
                var map = raw as Dictionary<string, object>;
                if (map == null) throw new InvalidDataException("Invalid script manifest.");
                foreach (var item in map) {
                    var name = item.Key;
                    // Each key must be a plain file name so that combining it with TOOLBAR cannot
                    // leave that folder. Names with a directory part, a separator or a colon, or
                    // equal to "." or "..", are rejected.
                    if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name || name == "." || name == ".." || name.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0) throw new InvalidDataException("Invalid script path in release.");
                    result[name] = Convert.ToString(item.Value);
                }
            }
            // A manifest whose sections are missing or empty is treated as invalid rather than as
            // an update with nothing to copy.
            if (result.Count == 0) throw new InvalidDataException("The release has no scripts.");
            return result;
        }

        /// <summary>
        /// Checks that every script listed in root's manifest exists under root/TOOLBAR and hashes
        /// to its listed digest, comparing hex case-insensitively; the first missing or mismatched
        /// file throws. Update also calls this on the destination after writing.
        /// </summary>
        public static void ValidateSource(string root) {
            foreach (var item in Scripts(ReadManifest(root))) {
                var file = Path.Combine(root, "TOOLBAR", item.Key);
                if (!File.Exists(file) || !string.Equals(Digest(File.ReadAllBytes(file)), item.Value, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Update is incomplete: " + item.Key + ". Extract the full ZIP again.");
            }
        }

        /// <summary>
        /// Writes data beside path under a unique temporary name, then swaps it in with
        /// File.Replace, or with File.Move when path does not exist yet, so readers see either the
        /// old or the new contents. The finally block removes the temporary file if the swap did
        /// not consume it.
        /// </summary>
        private static void AtomicWrite(string path, byte[] data) {
            var temporary = path + ".evreno-update-" + Guid.NewGuid().ToString("N");
            try {
                File.WriteAllBytes(temporary, data);
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Returns how many files were actually rewritten. Unchanged files are skipped, so running
        /// the same release again returns 0. Scripts listed only in the destination's old manifest
        /// are neither overwritten nor deleted.
        /// </summary>
        public static int Update(string source, string destination) {
            source = Path.GetFullPath(source);
            destination = Path.GetFullPath(destination);
            ValidateSource(source);
            var sourceRelease = ReadManifest(source);
            var destinationRelease = ReadManifest(destination);
            // Versions are compared as strings with ordinal equality. A manifest without a
            // "version" key throws from the dictionary indexer.
            if (!string.Equals(Convert.ToString(sourceRelease["version"]), Convert.ToString(destinationRelease["version"]), StringComparison.Ordinal))
                throw new InvalidDataException("Package versions differ. Install the supplied YAK package before reconnecting the library.");
            var sourceNative = Path.Combine(source, "EVRENO.rhp");
            var destinationNative = Path.Combine(destination, "EVRENO.rhp");
            // The destination must already hold a byte-identical EVRENO.rhp; this method never
            // copies the native plug-in.
            if (!File.Exists(destinationNative) || Digest(File.ReadAllBytes(sourceNative)) != Digest(File.ReadAllBytes(destinationNative)))
                throw new InvalidDataException("Native plug-in versions differ. Install the supplied YAK package; the running plug-in was not replaced.");
            // Before anything is overwritten, each installed script must still match the old
            // manifest, so local edits are reported instead of lost.
            var oldScripts = Scripts(destinationRelease);
            foreach (var item in oldScripts) {
                var old = Path.Combine(destination, "TOOLBAR", item.Key);
                if (!File.Exists(old) || !string.Equals(Digest(File.ReadAllBytes(old)), item.Value, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Installed tool was modified or is incomplete: " + item.Key + ". Preserve your edited copy and reinstall the package.");
            }
            var newScripts = Scripts(sourceRelease);
            var writes = new Dictionary<string, byte[]>();
            var previous = new Dictionary<string, byte[]>();
            foreach (var item in newScripts) {
                var relative = Path.Combine("TOOLBAR", item.Key);
                var oldFile = Path.Combine(destination, relative);
                // A destination file that the old manifest does not list would be silently
                // replaced, so it stops the update. oldScripts matches names case-insensitively.
                if (File.Exists(oldFile) && !oldScripts.ContainsKey(item.Key)) throw new InvalidDataException("An unlisted local file conflicts with this update: " + item.Key);
                writes[relative] = File.ReadAllBytes(Path.Combine(source, relative));
            }
            // Sorting gives a fixed write order. release.json is added after the sort, so the
            // destination manifest changes only after all the scripts it lists.
            var paths = new List<string>(writes.Keys);
            paths.Sort(StringComparer.OrdinalIgnoreCase);
            // The release manifest is written last.
            writes["release.json"] = File.ReadAllBytes(Path.Combine(source, "release.json"));
            paths.Add("release.json");
            // The previous contents of every target are captured before the first write. A null
            // entry marks a file that did not exist and must be deleted on rollback.
            foreach (var relative in paths) {
                var filePath = Path.Combine(destination, relative);
                previous[relative] = File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;
            }
            var written = new List<string>();
            try {
                foreach (var relative in paths) {
                    var filePath = Path.Combine(destination, relative);
                    // A file whose current bytes hash the same as the new bytes is skipped and so
                    // never recorded in written; rollback leaves it alone.
                    if (previous[relative] != null && Digest(previous[relative]) == Digest(writes[relative])) continue;
                    AtomicWrite(filePath, writes[relative]);
                    written.Add(relative);
                }
                // Re-reads the destination manifest just written and re-hashes every script. A
                // mismatch throws into the rollback below.
                ValidateSource(destination);
                return written.Count;
            }
            catch (Exception failure) {
                Exception rollback = null;
                for (var i = written.Count - 1; i >= 0; i--) {
                    var relative = written[i];
                    var filePath = Path.Combine(destination, relative);
                    try {
                        if (previous[relative] == null) File.Delete(filePath); else AtomicWrite(filePath, previous[relative]);
                    }
                    catch (Exception cause) { rollback = cause; }
                }
                if (rollback != null) throw new AggregateException("Update failed and rollback needs attention. Keep this folder and the original ZIP.", failure, rollback);
                throw new IOException("Update failed. Previous tool files were restored.", failure);
            }
        }
    }
}
