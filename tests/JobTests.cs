/*
 * Starts the server program from the test build folder on a free loopback port over a srv folder
 * under a fresh temporary root. It then runs FirstProgram.dll and updater.dll as child processes
 * whose environment points their repository and CurseForge addresses at that server. Each test
 * writes served files under srv and local files under the program's folder with Put, runs a
 * program through Sync or Update, and checks the files with Read or the combined output. Dispose
 * kills the server and deletes the whole root.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace Tests {
    // Runs the built programs as their users do, in folders under a fresh root, against the
    // stand-in server over root/srv. Every run is in a zone off UTC.
    public sealed class JobTests : IDisposable {
        readonly string root = Directory.CreateTempSubdirectory().FullName;
        readonly string url;
        readonly Process server;

        public JobTests() {
            // Binding port 0 makes the OS pick a free port, which is read and released so the
            // server can bind it.
            TcpListener free = new(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            url = $"http://127.0.0.1:{port}/";
            server = Start("PackServer.dll", "", Directory.CreateDirectory(Path.Combine(root, "srv")).FullName, port.ToString());
            server.StandardOutput.ReadLine(); // it prints a line once it listens
        }

        public void Dispose() {
            server.Kill();
            Directory.Delete(root, true);
        }

        Process Start(string program, string folder, params string[] args) {
            // Both streams are redirected so Run can capture them; the working folder is relative
            // to root, so an empty folder means root itself.
            ProcessStartInfo info = new("dotnet") { WorkingDirectory = Path.Combine(root, folder), RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["PM_REPO_URL"] = url;
            // The CurseForge address is given without the trailing slash that PM_REPO_URL keeps.
            info.Environment["CURSEFORGE_API"] = url.TrimEnd('/');
            info.Environment["TZ"] = "Asia/Tokyo";
            return Process.Start(info);
        }

        (int code, string output) Run(string program, string folder, params string[] args) {
            using Process process = Start(program, folder, args);
            // Standard error is read asynchronously while standard output is read to its end, so a
            // full error pipe cannot stall the child; the result is all of stdout followed by all
            // of stderr, not interleaved.
            Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        void Put(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path)));
            File.WriteAllText(Path.Combine(root, path), text);
        }

        /// <summary>
        /// Gives null for a missing file, so tests can assert absence with Assert.Null.
        /// </summary>
        string Read(string path) => File.Exists(Path.Combine(root, path)) ? File.ReadAllText(Path.Combine(root, path)) : null;

        /// <summary>
        /// Every entry carries the same fixed lastModified and a null curseforgeIndex; sha1
        /// defaults to empty.
        /// </summary>
        static string Line(string file, string status, string sha1 = "") =>
            JsonSerializer.Serialize(new { file, status, sha1, lastModified = "2020-01-01T00:00:00Z", curseforgeIndex = (string)null });

        /// <summary>
        /// Index 55 together with the default platform id 7 in Update matches the server folder
        /// curseforge/7/55/.
        /// </summary>
        const string CurseForgeEntry = """[{"file": "mods/cf.jar", "status": "new", "sha1": "", "curseforgeIndex": "55"}]""";

        // 001 runs in base/a/b, so its base folder is base/.
        (int code, string output) Sync(params string[] lines) {
            Put("base/a/b/PM/SpecialFiles.txt", string.Join("\n\n", lines));
            return Run("FirstProgram.dll", "base/a/b");
        }

        (int code, string output) Update(string entries, string platform = """{"id": "7", "pack": "p", "key": "k"}""") {
            // The default platform has a key; without one the server answers the API request with
            // 403.
            Put("srv/pack/modpacklist.json", $$"""{"platform": {{platform}}}""");
            Put("srv/pack/json/1.0.json", entries);
            Directory.CreateDirectory(Path.Combine(root, "work"));
            // The repository address url + "pack" with version 1.0 matches srv/pack/json/1.0.json.
            return Run("updater.dll", "work", url + "pack", "1.0");
        }

        [Fact]
        public void SyncDownloadsMissingFilesIntoNewFolders() {
            Put("srv/config/a/b.cfg", "served");
            Sync(Line("config/a/b.cfg", "new"));
            Assert.Equal("served", Read("base/config/a/b.cfg"));
        }

        [Fact]
        public void SyncReplacesAFileOnlyWhenBothHashAndWriteTimeDiffer() {
            foreach (string name in new[] { "edited", "samehash", "sametime" }) {
                Put("srv/" + name, "served");
                Put("base/" + name, "local");
            }
            // sametime gets the write time every Line entry lists, and samehash gets the SHA-1 of
            // its local text, so only edited differs in both and is the only one expected to be
            // replaced.
            File.SetLastWriteTimeUtc(Path.Combine(root, "base/sametime"), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Sync(Line("edited", "changed"), Line("samehash", "changed", Convert.ToHexString(SHA1.HashData("local"u8))), Line("sametime", "changed"));
            Assert.Equal("served", Read("base/edited"));
            Assert.Equal("local", Read("base/samehash"));
            Assert.Equal("local", Read("base/sametime"));
        }

        [Fact]
        public void SyncDeletesFilesListedAsDeleted() {
            Put("base/old.cfg", "local");
            // gone/old.cfg never exists locally, and the run is still expected to go on and delete
            // old.cfg.
            Sync(Line("gone/old.cfg", "deleted"), Line("old.cfg", "deleted"));
            Assert.Null(Read("base/old.cfg"));
        }

        [Fact]
        public void SyncSkipsPathsLeavingTheBaseFolderAndStopsCleanlyOnARefusedDownload() {
            Put("srv/x", "served");
            // ../x resolves to root/x, outside base; missing.cfg has no served file, so the server
            // answers 404, and the run is expected to print the error yet exit with 0.
            var (code, output) = Sync(Line("../x", "new"), Line("missing.cfg", "new"));
            Assert.Null(Read("x"));
            Assert.Contains("Exception Caught!", output);
            Assert.Contains("Message :Response status code does not indicate success: 404", output);
            Assert.Equal(0, code);
        }

        [Fact]
        public void UpdaterWithOneArgumentPrintsUsage() {
            Assert.Contains("Expected 2 arguments. Usage: updater repo_path version", Run("updater.dll", "", "1.0").output);
        }

        [Fact]
        public void UpdaterDownloadsNewAndChangedRepositoryFilesIntoTemp() {
            // Repository files are served at files/<path>/<sha1>.
            Put("srv/pack/files/mods/a.jar/s1", "a");
            Put("srv/pack/files/config/b.cfg/s2", "b");
            Put("srv/pack/files/mods/old.jar/s3", "old");
            Update("""[{"file": "mods/a.jar", "status": "new", "sha1": "s1"}, {"file": "config/b.cfg", "status": "changed", "sha1": "s2"}, {"file": "mods/old.jar", "status": "deleted", "sha1": "s3"}]""");
            Assert.Equal("a", Read("work/temp/mods/a.jar"));
            Assert.Equal("b", Read("work/temp/config/b.cfg"));
            Assert.Null(Read("work/temp/mods/old.jar"));
        }

        [Fact]
        public void UpdaterEndsOnAFileOutsideTemp() {
            var (code, output) = Update("""[{"file": "../../x.txt", "status": "new", "sha1": "s1"}]""");
            Assert.Contains("File path '../../x.txt' is outside of 'temp/'", output);
            Assert.NotEqual(0, code);
            Assert.Null(Read("x.txt"));
        }

        [Fact]
        public void UpdaterFetchesCurseForgeFilesThroughTheApi() {
            Put("srv/curseforge/7/55/cf-1.jar", "cf");
            // The download is expected under the server's file name directly in work, replacing
            // this earlier file.
            Put("work/cf-1.jar", "from an earlier run");
            var (_, output) = Update(CurseForgeEntry);
            Assert.Equal("cf", Read("work/cf-1.jar"));
            Assert.Contains("mods/cf.jar finished downloading", output);
        }

        [Fact]
        public void UpdaterEndsWithTheApisRefusalForAPackWithoutKey() {
            Put("srv/curseforge/7/55/cf-1.jar", "cf");
            // Without a key no X-Api-Key header is expected, so the server refuses before looking
            // for the file.
            var (_, output) = Update(CurseForgeEntry, """{"id": "7", "pack": "p"}""");
            Assert.Contains("403", output);
            Assert.Null(Read("work/cf-1.jar"));
        }
    }
}
