// Stand-in for the production database's REST API and the update feed: an HTTP server on 127.0.0.1 that answers from
// the files of its data folder and appends each posted event to a file of that folder.
using System.Net;
using System.Text;
using System.Text.Json;

namespace ProductionDatabaseServer
{
    /// <summary>
    /// Answers, from the files of the data folder:
    /// GET api/version, api/operators, api/chambers: version.json, operators.json, chambers.json;
    /// POST api/events: the posted JSON object is appended as one line to events.jsonl;
    /// GET api/events: the events posted so far, as a JSON array;
    /// GET /path: the file at that path under the data folder, as bytes (the update feed is updates.json, a probe's
    /// image the path its barcode names); GET /: the names of the files.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;

        public Server(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
        }

        public string Url { get; }

        private string EventsFile => Path.Combine(dataFolder, "events.jsonl");

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose() => listener.Close();

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // closed
                }
                var request = context.Request;
                string path = request.Url!.AbsolutePath.Trim('/');
                (int status, byte[] body) = (0, []);
                try
                {
                    (status, body) = (request.HttpMethod, path) switch
                    {
                        ("POST", "api/events") => Append(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()),
                        ("GET", "api/events") => (200, Encoding.UTF8.GetBytes("[" + string.Join(",", File.Exists(EventsFile) ? File.ReadAllLines(EventsFile) : []) + "]")),
                        ("GET", "") => (200, Encoding.UTF8.GetBytes(string.Join("\n", Directory.GetFiles(dataFolder).Select(Path.GetFileName)))),
                        ("GET", _) => ReadFile(path.StartsWith("api/") ? path.Substring(4) + ".json" : Uri.UnescapeDataString(path)),
                        _ => (405, []),
                    };
                }
                catch (JsonException e)
                {
                    (status, body) = (400, Encoding.UTF8.GetBytes(e.Message));
                }
                Console.WriteLine($"{request.HttpMethod} /{path}: {status}");
                context.Response.StatusCode = status;
                context.Response.ContentType = path.StartsWith("api/") || path.EndsWith(".json") ? "application/json; charset=utf-8"
                    : path == "" ? "text/plain; charset=utf-8" : "application/octet-stream";
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }

        /// <summary>A file under the data folder by its relative path; nothing outside the folder is served.</summary>
        private (int, byte[]) ReadFile(string name)
        {
            string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataFolder)) + Path.DirectorySeparatorChar;
            string file = Path.GetFullPath(Path.Combine(folder, name));
            return file.StartsWith(folder) && File.Exists(file) ? (200, File.ReadAllBytes(file)) : (404, []);
        }

        private (int, byte[]) Append(string posted)
        {
            using var doc = JsonDocument.Parse(posted);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (400, Encoding.UTF8.GetBytes("an event is a JSON object"));
            }
            string line = JsonSerializer.Serialize(doc.RootElement);
            File.AppendAllText(EventsFile, line + "\n");
            return (201, Encoding.UTF8.GetBytes(line));
        }
    }
}
