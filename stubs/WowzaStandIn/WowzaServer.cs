// Stand-in for the Wowza Streaming Engine REST API (port 8087). It keeps applications, stream
// files and incoming streams in memory and answers only the requests that WowzaControler sends.
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace WowzaStandIn
{
    public class WowzaServer : IDisposable
    {
        public const string Prefix = "http://127.0.0.1:8087/";
        private const string VHost = "/v2/servers/_defaultServer_/vhosts/_defaultVHost_/";

        private class Application
        {
            public readonly Dictionary<string, string> StreamFiles = new Dictionary<string, string>();
            public readonly HashSet<string> IncomingStreams = new HashSet<string>();
        }

        private readonly Dictionary<string, Application> applications = new Dictionary<string, Application>();
        private readonly HttpListener listener = new HttpListener();

        public void Start()
        {
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                int status;
                JObject reply;
                lock (applications)
                {
                    (status, reply) = Handle(context.Request.HttpMethod, context.Request.Url, body);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString());
                context.Response.StatusCode = status;
                // Always answers JSON, whereas the Wowza REST API answers XML unless the request's
                // Accept header asks for JSON.
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static (int, JObject) Answer(int status, string message)
        {
            return (status, new JObject { ["success"] = status == 200, ["message"] = message });
        }

        private (int, JObject) Handle(string method, Uri url, string body)
        {
            string path = url.AbsolutePath;
            if (!path.StartsWith(VHost))
            {
                return Answer(404, "Unknown path " + path);
            }
            string[] parts = path.Substring(VHost.Length).TrimEnd('/').Split('/');

            // streamfiles/{name}/actions/connect?connectAppName={app}
            if (parts.Length == 4 && parts[0] == "streamfiles" && parts[2] == "actions" && parts[3] == "connect" && method == "PUT")
            {
                // Only connectAppName is read. The appInstance and mediaCasterType query values
                // that Wowza also takes are ignored.
                string appName = System.Web.HttpUtility.ParseQueryString(url.Query)["connectAppName"];
                if (appName == null || !applications.TryGetValue(appName, out var target) || !target.StreamFiles.ContainsKey(parts[1]))
                {
                    return Answer(404, "Stream file " + parts[1] + " not found");
                }
                target.IncomingStreams.Add(parts[1] + ".stream");
                return Answer(200, "Publish stream successfully started [" + appName + "/_definst_]: " + parts[1] + ".stream");
            }
            if (parts[0] != "applications")
            {
                return Answer(404, "Unknown path " + path);
            }
            if (parts.Length == 1 && method == "GET")
            {
                var list = new JArray(applications.Keys.Select(name => new JObject { ["id"] = name, ["appType"] = "Live" }));
                return (200, new JObject { ["serverName"] = "_defaultServer_", ["applications"] = list });
            }
            if (parts.Length == 2 && method == "POST")
            {
                if (applications.ContainsKey(parts[1]))
                {
                    return Answer(409, "Application (" + parts[1] + ") already exists");
                }
                // The request body is ignored, so any configuration sent when an application is
                // created is not kept.
                applications[parts[1]] = new Application();
                return Answer(200, "Application (" + parts[1] + ") created successfully.");
            }
            if (parts.Length < 3 || !applications.TryGetValue(parts[1], out var app))
            {
                return Answer(404, "Application not found");
            }
            if (parts.Length == 3 && parts[2] == "streamfiles")
            {
                if (method == "GET")
                {
                    var files = new JArray(app.StreamFiles.Keys.Select(name => new JObject { ["id"] = name, ["href"] = VHost + "applications/" + parts[1] + "/streamfiles/" + name }));
                    return (200, new JObject { ["serverName"] = "_defaultServer_", ["streamFiles"] = files });
                }
                if (method == "POST")
                {
                    var file = JObject.Parse(body);
                    string name = (string)file["name"];
                    if (string.IsNullOrEmpty(name))
                    {
                        return Answer(400, "Stream file name missing");
                    }
                    app.StreamFiles[name] = (string)file["uri"];
                    return Answer(200, "Stream file (" + name + ") created");
                }
            }
            if (parts.Length == 4 && parts[2] == "streamfiles")
            {
                if (!app.StreamFiles.ContainsKey(parts[3]))
                {
                    return Answer(404, "Stream file " + parts[3] + " not found");
                }
                switch (method)
                {
                    case "GET":
                        return (200, new JObject { ["name"] = parts[3], ["uri"] = app.StreamFiles[parts[3]] });
                    case "PUT":
                        app.StreamFiles[parts[3]] = (string)JObject.Parse(body)["uri"];
                        return Answer(200, "Stream file (" + parts[3] + ") updated");
                    case "DELETE":
                        app.StreamFiles.Remove(parts[3]);
                        return Answer(200, "Stream file (" + parts[3] + ") deleted");
                }
            }
            // applications/{app}/instances/_definst_/incomingstreams/{name}.stream/actions/disconnectStream
            if (parts.Length == 8 && parts[2] == "instances" && parts[4] == "incomingstreams" && parts[7] == "disconnectStream" && method == "PUT")
            {
                if (!app.IncomingStreams.Remove(parts[5]))
                {
                    return Answer(404, "Incoming stream " + parts[5] + " not found");
                }
                return Answer(200, "Stream (" + parts[5] + ") disconnected");
            }
            return Answer(404, "Unknown request " + method + " " + path);
        }
    }
}
