// Stand-in server, not part of the updater: it stands in for the outside hosts the two programs
// call (the pack's file host, the pack repository, and the CurseForge API with its download host)
// by serving a folder on this machine. Usage: PackServer <folder> <port>
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PackServer {
    class Program {
        static void Main(string[] args) {
            string root = Path.GetFullPath(args[0]);
            string prefix = $"http://127.0.0.1:{args[1]}/";
            HttpListener listener = new();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Serving {root} on {prefix}");
            while (true) {
                HttpListenerContext context = listener.GetContext();
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                byte[] body = null;
                // The CurseForge API: answers with the address of the one file in curseforge/<id>/<fileId>/.
                Match api = Regex.Match(path, "^/v1/mods/([^/]+)/files/([^/]+)/download-url$");
                if (api.Success) {
                    string folder = $"curseforge/{api.Groups[1].Value}/{api.Groups[2].Value}/";
                    string local = Path.Combine(root, folder);
                    string file = Directory.Exists(local) ? Directory.GetFiles(local).FirstOrDefault() : null;
                    if (string.IsNullOrEmpty(context.Request.Headers["X-Api-Key"]))
                        context.Response.StatusCode = 403;
                    else if (file == null)
                        context.Response.StatusCode = 404;
                    else
                        body = JsonSerializer.SerializeToUtf8Bytes(new { data = prefix + folder + Path.GetFileName(file) });
                } else if (File.Exists(root + path))
                    body = File.ReadAllBytes(root + path);
                else
                    context.Response.StatusCode = 404;
                if (body != null)
                    context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }
    }
}
