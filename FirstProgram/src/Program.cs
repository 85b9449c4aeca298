/*
 * Synchronizes files under a directory three levels above the working directory with a remote
 * repository, using JSON entries read line by line from PM/SpecialFiles.txt. Entries marked
 * deleted remove their file, missing files are downloaded, and existing files are replaced only
 * when both their SHA-1 and last-write time differ from the entry. An HTTP failure stops the
 * remaining entries.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace FirstProgram {
    /// <summary>
    /// The serializer's default matching is case-sensitive, so the JSON keys must match these
    /// lowercase property names exactly.
    /// </summary>
    public class Entry
    {
        public string file { get; set; }
        public string status { get; set; }
        public string sha1 { get; set; }
        public string lastModified { get; set; }
        public string curseforgeIndex { get; set; }
    }
    class Program {
        static async Task Main(string[] args) {
            List<Entry> entries = new();
            System.IO.StreamReader sr = new(Directory.GetCurrentDirectory() + @"/PM/SpecialFiles.txt");
            while (!sr.EndOfStream) {
                string line = sr.ReadLine();
                // Blank lines are skipped; every other line must hold one complete JSON Entry
                // object.
                if (line == "" || line == null)
                    continue;
                entries.Add(JsonSerializer.Deserialize<Entry>(line));
            }

            try {
                using HttpClient http = new();
                // The URL must end with a slash, since entry.file is appended to it directly.
                string repoUrl = Environment.GetEnvironmentVariable("PM_REPO_URL") ?? "https://raw.githubusercontent.com/example-group/PM/main/";
                string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory() + @"../../../");
                if (!Path.EndsInDirectorySeparator(baseDir))
                    baseDir += Path.DirectorySeparatorChar;
                foreach (Entry entry in entries) {
                    // Paths in the list use forward slashes and are converted to the platform's separator here.
                    string path = Directory.GetCurrentDirectory() + @"../../../" + entry.file.Replace('/', Path.DirectorySeparatorChar);
                    // Entries that resolve outside the base directory, compared
                    // case-insensitively, are skipped before any delete or download.
                    if (!Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (entry.status == "deleted") {
                        if (File.Exists(path))
                            File.Delete(path);
                        continue;
                    }

                    if (File.Exists(path)) {
                        var hash = SHA1.Create();
                        var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 8096);
                        byte[] hashByteArray = await hash.ComputeHashAsync(stream);
                        stream.Close();
                        hash.Clear();

                        bool edited = false;
                        for (int i = 0; i < hashByteArray.Length; i++) {
                            // SHA-1 gives 20 bytes, so sha1 needs 40 hex digits; with only 38
                            // digits, byte 19 marks the file edited. Case is ignored on both
                            // sides.
                            if (i * 2 + 2 > entry.sha1.Length || hashByteArray[i].ToString("X2").ToLower() != entry.sha1.Substring(i * 2, 2).ToLower())
                                edited = true;
                        }

                        // lastModified is parsed with the invariant culture and converted to local
                        // time; a file whose hash or timestamp still matches is kept.
                        if (File.GetLastWriteTime(path) != DateTime.Parse(entry.lastModified, CultureInfo.InvariantCulture).ToLocalTime() && edited == true) {
                            File.Delete(path);
                            System.IO.File.WriteAllBytes(path, await http.GetByteArrayAsync(repoUrl + entry.file));
                        } else
                            continue;
                    } else {
                        FileInfo info = new(path);
                        // Creates any missing parent folders before the write.
                        info.Directory.Create();
                        System.IO.File.WriteAllBytes(path, await http.GetByteArrayAsync(repoUrl + entry.file));
                    }
                }
            } catch (HttpRequestException e) {
                // Only HTTP failures are caught here; files handled before the failure stay
                // changed.
                Console.WriteLine("\nException Caught!");
                Console.WriteLine("Message :{0} ", e.Message);
            }
        }
    }
}
