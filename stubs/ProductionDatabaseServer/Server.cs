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
    /// GET /name: the file of that name (the update feed is updates.json); GET /: the names of the files.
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
                (int status, string body) = (0, "");
                try
                {
                    (status, body) = (request.HttpMethod, path) switch
                    {
                        ("POST", "api/events") => Append(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()),
                        ("GET", "api/events") => (200, "[" + string.Join(",", File.Exists(EventsFile) ? File.ReadAllLines(EventsFile) : []) + "]"),
                        ("GET", "") => (200, string.Join("\n", Directory.GetFiles(dataFolder).Select(Path.GetFileName))),
                        ("GET", _) => ReadFile(path.StartsWith("api/") ? path.Substring(4) + ".json" : path),
                        _ => (405, ""),
                    };
                }
                catch (JsonException e)
                {
                    (status, body) = (400, e.Message);
                }
                Console.WriteLine($"{request.HttpMethod} /{path}: {status}");
                context.Response.StatusCode = status;
                context.Response.ContentType = path.StartsWith("api/") || path.EndsWith(".json") ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        }

        private (int, string) ReadFile(string name)
        {
            string file = Path.Combine(dataFolder, name);
            return name.IndexOfAny(['/', '\\']) < 0 && File.Exists(file) ? (200, File.ReadAllText(file)) : (404, "");
        }

        private (int, string) Append(string posted)
        {
            using var doc = JsonDocument.Parse(posted);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (400, "an event is a JSON object");
            }
            string line = JsonSerializer.Serialize(doc.RootElement);
            File.AppendAllText(EventsFile, line + "\n");
            return (201, line);
        }
    }
}
