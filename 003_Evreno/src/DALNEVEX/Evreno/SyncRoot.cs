/*
 * Locates the folder EVRENO tools load from, and reads scripts and the toolbar file out of it.
 * Resolve prefers a package install marked by package-channel.json, then the library folder
 * recorded in the per-user library-location.json, and otherwise falls back to the installed
 * folder. ReadScript returns a script's text only after checking it against release.json when that
 * file exists. LocalToolbar hands Rhino a per-version local copy of EVRENO.rui unless the root is
 * a package install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace DALNEVEX.Evreno {
    // Reads the Google Drive transfer folder before Rhino starts tool scripts.
    public static class SyncRoot {
        #region JSON
        /// <summary>
        /// JSON shapes read with DataContractJsonSerializer. Location takes the "root" field of the
        /// location file, and Release takes the two digest maps of release.json; other fields are
        /// ignored.
        /// </summary>
        [DataContract]
        public class Location { [DataMember(Name = "root")] public string Root; }
        [DataContract]
        public class Release { [DataMember(Name = "scripts")] public Dictionary<string, string> Scripts; [DataMember(Name = "palette_scripts")] public Dictionary<string, string> PaletteScripts; }
        /// <summary>
        /// UseSimpleDictionaryFormat lets a plain JSON object such as {"name": "digest"} fill a
        /// Dictionary&lt;string, string&gt;. Without it the serializer expects an array of
        /// key/value pairs.
        /// </summary>
        private static T ReadJson<T>(string path) {
            using (var stream = File.OpenRead(path)) {
                var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                return (T)serializer.ReadObject(stream);
            }
        }
        #endregion

        /// <summary>
        /// Per-user file under LocalApplicationData\EVRENO. EvrenoSetup writes it through
        /// SaveLocation and puts its receipt and backups in the same folder.
        /// </summary>
        public static string ConfigPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRENO", "library-location.json"); } }

        /// <summary>
        /// A folder containing package-channel.json is used as is. Otherwise the configured root is
        /// used only if it has catalog.json and a TOOLBAR folder. A missing, empty, unreadable or
        /// malformed config, or an invalid path, falls back to installedRoot instead of throwing.
        /// </summary>
        public static string Resolve(string installedRoot, string configPath = null) {
            if (File.Exists(Path.Combine(installedRoot, "package-channel.json"))) return installedRoot;
            var config = configPath ?? ConfigPath;
            try {
                if (File.Exists(config)) {
                    var location = ReadJson<Location>(config);
                    if (!string.IsNullOrWhiteSpace(location.Root)) {
                        var candidate = Path.GetFullPath(location.Root);
                        // Installed tools are allowed to run while the library is unavailable.
                        if (File.Exists(Path.Combine(candidate, "catalog.json")) && Directory.Exists(Path.Combine(candidate, "TOOLBAR"))) return candidate;
                    }
                }
            } catch (IOException) { } catch (ArgumentException) { } catch (InvalidOperationException) { } catch (UnauthorizedAccessException) { } catch (System.Runtime.Serialization.SerializationException) { }
            return installedRoot;
        }

        /// <summary>
        /// Returns the script text from root/TOOLBAR. filename must be a bare name, so a value such
        /// as sub\a.py is rejected before any file is read.
        /// </summary>
        public static string ReadScript(string root, string filename) {
            if (Path.GetFileName(filename) != filename) throw new ArgumentException("Invalid tool filename");
            var body = File.ReadAllBytes(Path.Combine(root, "TOOLBAR", filename));
            var releaseFile = Path.Combine(root, "release.json");
            // The hash check applies only when release.json exists, and then the script must be
            // listed in it, under "scripts" or "palette_scripts"; a name in both takes the
            // palette_scripts hash, as in PackageUpdater.
            if (File.Exists(releaseFile)) {
                var release = ReadJson<Release>(releaseFile);
                string expected;
                if ((release.PaletteScripts == null || !release.PaletteScripts.TryGetValue(filename, out expected)) && (release.Scripts == null || !release.Scripts.TryGetValue(filename, out expected))) throw new IOException("EVRENO tool is not listed in this release.");
                string actual;
                // Uses the same lowercase hex SHA-256 form as PackageUpdater.Digest, compared
                // case-insensitively.
                using (var hash = SHA256.Create()) actual = BitConverter.ToString(hash.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("EVRENO update is incomplete. Finish syncing or reinstall this package, then reopen the tool.");
            }
            // Decodes UTF-8 and drops a leading byte-order mark, which GetString keeps as U+FEFF.
            return Encoding.UTF8.GetString(body).TrimStart('\uFEFF');
        }

        /// <summary>
        /// Returns the EVRENO.rui path Rhino should register for rhinoMajor.
        /// </summary>
        public static string LocalToolbar(string root, string rhinoMajor) {
            var shared = Path.Combine(root, "EVRENO.rui");
            if (File.Exists(Path.Combine(root, "package-channel.json"))) return shared;
            // Keep the Drive/shared toolbar reference intact and hand out a local copy.
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRENO", "Toolbar", "Rhino" + rhinoMajor);
            Directory.CreateDirectory(local);
            var localFile = Path.Combine(local, "EVRENO.rui");
            // The local copy is refreshed when it is missing or when the shared file has a newer
            // UTC write time. A shared file that is older or equal leaves the local copy
            // untouched.
            if (!File.Exists(localFile) || File.GetLastWriteTimeUtc(shared) > File.GetLastWriteTimeUtc(localFile)) File.Copy(shared, localFile, true);
            return localFile;
        }
    }
}
