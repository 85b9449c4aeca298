using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http.Headers;

namespace FirstProgram{
    // Class to represent a file entry with its metadata
    public class Entry
    {
        public string file {get;set;}        // File name/path
        public string status {get;set;}      // File status (new, old, changed, etc.)
        public string sha1 {get;set;}        // SHA1 hash of the file
        public string lastModified {get;set;} // Last modified timestamp
        public string curseforgeIndex {get;set;} // CurseForge mod Index if this file is supposed to be downloaded from curseforge
    }

    class Program
    {
        // Resolves a relative file path against a base directory, rejecting paths that leave it
        private static string ResolveInside(string baseDir, string relative)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, relative));
            string prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"File path '{relative}' is outside of '{baseDir}'");
            }
            return fullPath;
        }

        static async Task Main(string[] args)
        {
            // Validate command line arguments
            if (args.Length != 2)
            {
                Console.WriteLine("Expected 2 arguments. Usage: updater repo_path version");
                return;
            }

            // Store arguments
            var repoPath = args[0];      // Path to mod repository
            var version = args[1];       // Target version to update to
            var destDir = "temp/";       // Temporary download directory

            // Create HTTP client for making requests
            var httpClient = new HttpClient();

            // Download modpack list from repository
            JsonNode platform = JsonNode.Parse(await httpClient.GetStringAsync($"{repoPath}/modpacklist.json"))["platform"];
            string id = platform["id"].ToString();
            string pack = platform["pack"].ToString();
            string key = null;

            // Get API key if needed
            if (platform["key"] != null) {
                key = platform["key"].ToString();
            }

            // Parse version-specific JSON containing file entries
            var entryList = JsonDocument.Parse(await httpClient.GetStringAsync($"{repoPath}/json/{version}.json")).Deserialize<List<Entry>>();

            // Process each file entry
            foreach (Entry e in entryList){
                if (e.status == "new" || e.status == "changed"){
                    // Check if file needs downloading via CurseForge
                    if (e.curseforgeIndex != null){
                        string fileID = e.curseforgeIndex;

                        // Construct CurseForge API request
                        string api = Environment.GetEnvironmentVariable("CURSEFORGE_API") ?? "https://api.curseforge.com";
                        var request = new HttpRequestMessage(HttpMethod.Get, $"{api}/v1/mods/{id}/files/{fileID}/download-url");
                        request.Headers.TryAddWithoutValidation("X-Api-Key", key); 
                        request.Headers.TryAddWithoutValidation("Accept", "*/*"); 
                        var response = await httpClient.SendAsync(request);
                        response.EnsureSuccessStatusCode();
                        string fileURL = JsonNode.Parse(await response.Content.ReadAsStringAsync())["data"].ToString();

                        // Set up file download
                        int nameStart = fileURL.LastIndexOf("/") + 1;
                        request = new HttpRequestMessage(HttpMethod.Get, fileURL);
                        request.Headers.TryAddWithoutValidation("Accept", "*/*"); 
                        response = await httpClient.SendAsync(request);
                        response.EnsureSuccessStatusCode();
                        using var fs = new FileStream(fileURL.Substring(nameStart, fileURL.Length - nameStart), FileMode.Create);
                        await (await response.Content.ReadAsStreamAsync()).CopyToAsync(fs);
                        Console.WriteLine($"{e.file} finished downloading");
                    } else {
                        // Download file directly from repo
                        string fileURL = $"{repoPath}/files/{e.file}/{e.sha1}";
                        Directory.CreateDirectory(Path.GetDirectoryName(ResolveInside(destDir, e.file)));
                        using var repoFile = new FileStream(ResolveInside(destDir, e.file), FileMode.Create);
                        using var repoStream = await httpClient.GetStreamAsync(fileURL);
                        await repoStream.CopyToAsync(repoFile);
                    }
                }
            }
        }
    }
}
