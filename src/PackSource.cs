/*
 * One pack on disk: a folder, or a .zip file whose pet.json may sit at its root or in one folder
 * inside it. Read gives a file's bytes by its path within the pack and throws when it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MakerFriends {

    internal sealed class PackSource {
        public readonly string Label;
        readonly string dir;
        readonly Dictionary<string, byte[]> files;

        public PackSource(string path) {
            Label = Path.GetFileName(path.TrimEnd('/', '\\'));
            if (Directory.Exists(path)) { dir = path; return; }
            files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            using (ZipArchive zip = ZipFile.OpenRead(path)) {
                // The shallowest pet.json marks the pack's root inside the archive.
                string root = zip.Entries.Select(e => e.FullName.Replace('\\', '/'))
                    .Where(n => n == "pet.json" || n.EndsWith("/pet.json", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => n.Length).FirstOrDefault() ?? "pet.json";
                string prefix = root.Substring(0, root.Length - "pet.json".Length);
                foreach (ZipArchiveEntry e in zip.Entries) {
                    string n = e.FullName.Replace('\\', '/');
                    if (!n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || n.EndsWith("/")) continue;
                    using (Stream s = e.Open()) using (MemoryStream ms = new MemoryStream()) {
                        s.CopyTo(ms);
                        files[n.Substring(prefix.Length)] = ms.ToArray();
                    }
                }
            }
        }

        public byte[] Read(string name) {
            if (string.IsNullOrEmpty(name)) throw new FileNotFoundException("No file named");
            if (dir != null) return File.ReadAllBytes(Path.Combine(dir, name));
            byte[] b;
            if (files.TryGetValue(name.Replace('\\', '/'), out b)) return b;
            throw new FileNotFoundException(name + " is not in " + Label);
        }
    }
}
