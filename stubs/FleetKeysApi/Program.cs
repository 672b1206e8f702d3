// Stand-in for the fleet-keys web API server, which can't be had here: a small working replacement
// that answers the calls ApiHelper makes, on a loopback address given at start
// (dotnet run --project stubs/FleetKeysApi -- http://127.0.0.1:5080/). The sign-in is a plain stand-in
// over users.json; programming requests start from programming.json; all state stays in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace FleetKeysApi
{
    public class FleetKeysServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JsonArray users = Load("users.json");
        private readonly Dictionary<string, JsonNode> pending;
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>(); //token -> user name
        private readonly Dictionary<string, int> sequentialNumbers = new Dictionary<string, int>();

        public List<string> Log { get; } = new List<string>();

        public FleetKeysServer(string prefix)
        {
            pending = Load("programming.json").ToDictionary(request => (string)request["KeyID"]);
            listener.Prefixes.Add(prefix);
        }

        private static JsonArray Load(string file)
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file))).AsArray();
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    (int status, string body) = (400, "");
                    try
                    {
                        (status, body) = Answer(context.Request);
                    }
                    catch (Exception ex) //A malformed call: no such segment, field or JSON
                    {
                        body = ex.Message;
                    }
                    context.Response.StatusCode = status;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        private (int, string) Answer(HttpListenerRequest request)
        {
            string[] path = request.Url.AbsolutePath.Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
            JsonNode body = request.HasEntityBody ? JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd()) : null;
            string route = string.Join("/", path.Take(2)).ToLowerInvariant();
            // Every KeyProgrammer call but the sequential number carries the user token in its body or path.
            string token = (string)body?["Token"] ?? (path.Length > 2 ? path[2] : null);
            if (route.StartsWith("keyprogrammer/") && route != "keyprogrammer/getkeysequentialnumber" && !tokens.ContainsKey(token ?? ""))
            {
                return (401, "");
            }
            switch (route)
            {
                case "user/login":
                    JsonNode user = users.FirstOrDefault(u => (string)u["Username"] == (string)body["Username"] && (string)u["Password"] == (string)body["Password"]);
                    if (user == null)
                    {
                        return (401, "");
                    }
                    string newToken = RandomNumberGenerator.GetHexString(32, true);
                    tokens[newToken] = (string)user["Username"];
                    var products = user["Products"].AsArray().Select(id => new { appurl = "/KeyProgrammer?user=" + newToken + "&amp;productid=" + id });
                    return (200, JsonSerializer.Serialize(new { products }));
                case "user/checklogin":
                    bool issued = tokens.TryGetValue((string)body["Token"] ?? "", out string owner) && owner == (string)body["Username"];
                    return (200, issued ? "true" : "false");
                case "keyprogrammer/generatekeytoken":
                    string keyData = (string)body["KeyID"] + (string)body["LicenceCode"] + (string)body["Registration"];
                    string keyToken = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(keyData)));
                    return (200, JsonSerializer.Serialize(new { Token = keyToken }));
                case "keyprogrammer/checkforprogramming":
                    return (200, pending.TryGetValue(path[3], out JsonNode programming) ? programming.ToJsonString() : "null");
                case "keyprogrammer/getkeysequentialnumber":
                    if (!sequentialNumbers.TryGetValue(path[2], out int number))
                    {
                        number = sequentialNumbers.Values.DefaultIfEmpty(0).Max() + 1;
                        sequentialNumbers[path[2]] = number;
                    }
                    return (200, number.ToString());
                case "keyprogrammer/setprogrammingcomplete":
                    pending.Remove(path[3]);
                    return (200, "");
                case "keyprogrammer/addkeyprogramminglog":
                    string entry = $"Programmed key {path[3]} by {tokens[token]}: software {path[4]}, licence '{path[5]}', registration '{path[6]}'";
                    Log.Add(entry);
                    Console.WriteLine(entry);
                    return (200, "");
            }
            return (404, "");
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            using (var server = new FleetKeysServer(prefix))
            {
                server.Start();
                Console.WriteLine("Fleet-keys replacement listening on " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
