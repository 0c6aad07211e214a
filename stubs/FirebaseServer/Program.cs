// Stands in for the Firebase Realtime Database that Collapse keeps its score board and poll in.
// It serves the REST shape that the FireSharp stand-in speaks from a JSON tree held in memory,
// started from seed.json beside it: GET /{path}.json answers that node (null where there is none),
// PATCH /{path}.json merges the members of the body into that node and answers them. The auth
// parameter is not checked. Usage: FirebaseServer [prefix], by default http://localhost:5080/.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
var root = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Serving the database at {prefix}");

while (true)
{
    var context = listener.GetContext();
    var (status, answer) = Handle(context.Request);
    var bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, string) Handle(HttpListenerRequest request)
{
    var path = request.Url!.AbsolutePath;
    if (!path.EndsWith(".json"))
    {
        return (404, "{\"error\":\"the path must end in .json\"}");
    }

    var keys = path[..^".json".Length].Split('/', StringSplitOptions.RemoveEmptyEntries)
        .Select(Uri.UnescapeDataString).ToArray();

    switch (request.HttpMethod)
    {
        case "GET":
            JsonNode? node = root;
            foreach (var key in keys)
            {
                node = node is JsonObject parent ? parent[key] : null;
            }

            return (200, ToAnswer(node)?.ToJsonString() ?? "null");
        case "PATCH":
            JsonNode? body;
            try
            {
                body = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd());
            }
            catch (System.Text.Json.JsonException)
            {
                body = null;
            }

            if (body is not JsonObject members)
            {
                return (400, "{\"error\":\"the body must be a JSON object\"}");
            }

            var target = root;
            foreach (var key in keys)
            {
                if (target[key] is not JsonObject child)
                {
                    child = new JsonObject();
                    target[key] = child;
                }

                target = child;
            }

            foreach (var member in members)
            {
                target[member.Key] = member.Value?.DeepClone();
            }

            return (200, members.ToJsonString());
        default:
            return (405, "{\"error\":\"only GET and PATCH are served\"}");
    }
}

// As Firebase does, a node whose keys are all whole numbers, more than half of them filled, is
// answered as an array indexed by them, with null where a key is missing.
JsonNode? ToAnswer(JsonNode? node)
{
    if (node is not JsonObject obj)
    {
        return node?.DeepClone();
    }

    var indices = obj.Select(member => int.TryParse(member.Key, out var index) && index >= 0 ? index : -1).ToList();
    if (indices.Count > 0 && indices.All(index => index >= 0) && indices.Count * 2 > indices.Max() + 1)
    {
        var array = new JsonArray();
        for (var i = 0; i <= indices.Max(); i++)
        {
            array.Add(ToAnswer(obj[i.ToString()]));
        }

        return array;
    }

    var answer = new JsonObject();
    foreach (var member in obj)
    {
        answer[member.Key] = ToAnswer(member.Value);
    }

    return answer;
}
