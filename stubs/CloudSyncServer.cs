// Stand-in for the cloud sync endpoint (DbConfig.AwsLambdaUrl, the Lambda + DynamoDB document API)
// that DatabaseService and DbConfig.TestAwsLambdaAsync talk to. An in-process HTTP server on
// 127.0.0.1 that keeps documents in memory per collection and answers the ops the client sends to
// POST <url>/api/db (collections, set, delete, batch, query, changes) with { ok, result }, plus
// GET <url>/api/hello. Deletes keep a marker so other terminals see them in query and changes;
// changes pages by each document's updatedAt. With an API key, any other Bearer key is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace KsaRestaurantPos.Stubs
{
    public sealed class CloudSyncServer : LoopbackHttpServer
    {
        private sealed class Doc
        {
            public JsonObject Data = new JsonObject();
            public long UpdatedAt;
            public bool Deleted;
        }

        private readonly Dictionary<string, Dictionary<string, Doc>> _collections = new Dictionary<string, Dictionary<string, Doc>>();
        private readonly string? _apiKey;
        private long _lastStamp;

        public CloudSyncServer(string? apiKey = null)
        {
            _apiKey = apiKey;
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            JsonObject reply;
            string path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
            if (_apiKey != null && ctx.Request.Headers["Authorization"] != "Bearer " + _apiKey)
            {
                status = 401;
                reply = new JsonObject { ["ok"] = false, ["error"] = "Unauthorized" };
            }
            else if (ctx.Request.HttpMethod == "GET" && path == "/api/hello")
            {
                reply = new JsonObject { ["ok"] = true, ["result"] = "hello" };
            }
            else if (ctx.Request.HttpMethod == "POST" && path == "/api/db")
            {
                try
                {
                    string body;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    using var doc = JsonDocument.Parse(body);
                    lock (_collections) reply = new JsonObject { ["ok"] = true, ["result"] = Apply(doc.RootElement) };
                }
                catch (Exception ex)
                {
                    status = 400;
                    reply = new JsonObject { ["ok"] = false, ["error"] = ex.Message };
                }
            }
            else
            {
                status = 404;
                reply = new JsonObject { ["ok"] = false, ["error"] = "Not found" };
            }

            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private JsonNode? Apply(JsonElement req)
        {
            string op = req.GetProperty("op").GetString() ?? "";
            switch (op)
            {
                case "collections":
                    return new JsonArray(_collections.Where(c => c.Value.Values.Any(d => !d.Deleted)).Select(c => (JsonNode?)c.Key).ToArray());

                case "set":
                {
                    var docs = Collection(req);
                    string id = Id(req);
                    bool merge = req.TryGetProperty("options", out var options) && options.TryGetProperty("merge", out var m) && m.ValueKind == JsonValueKind.True;
                    long at = options.ValueKind == JsonValueKind.Object && options.TryGetProperty("at", out var atProp) && atProp.TryGetInt64(out long a) && a > 0 ? a : NextStamp();
                    if (!docs.TryGetValue(id, out var doc) || doc.Deleted || !merge) docs[id] = doc = new Doc();
                    foreach (var field in (JsonObject)JsonNode.Parse(req.GetProperty("data").GetRawText())!)
                    {
                        doc.Data[field.Key] = field.Value?.DeepClone();
                    }
                    doc.UpdatedAt = at;
                    return new JsonObject { ["id"] = id, ["updatedAt"] = at };
                }

                case "delete":
                {
                    var docs = Collection(req);
                    string id = Id(req);
                    long stamp = NextStamp();
                    docs[id] = new Doc { Deleted = true, UpdatedAt = stamp };
                    return new JsonObject { ["id"] = id, ["deleted"] = true, ["updatedAt"] = stamp };
                }

                case "batch":
                    return new JsonArray(req.GetProperty("ops").EnumerateArray().Select(Apply).ToArray());

                case "query":
                    return Entries(Collection(req).OrderByDescending(d => d.Value.UpdatedAt));

                case "changes":
                {
                    long since = req.TryGetProperty("since", out var s) && s.TryGetInt64(out long sv) ? sv : 0;
                    int limit = req.TryGetProperty("limit", out var l) && l.TryGetInt32(out int lv) && lv > 0 ? lv : 500;
                    return Entries(Collection(req).Where(d => d.Value.UpdatedAt > since)
                        .OrderBy(d => d.Value.UpdatedAt).ThenBy(d => d.Key, StringComparer.Ordinal).Take(limit));
                }

                default:
                    throw new InvalidOperationException($"Unknown op '{op}'.");
            }
        }

        private Dictionary<string, Doc> Collection(JsonElement req)
        {
            string name = req.GetProperty("collection").GetString() ?? "";
            if (name.Length == 0) throw new InvalidOperationException("collection is required.");
            if (!_collections.TryGetValue(name, out var docs)) _collections[name] = docs = new Dictionary<string, Doc>();
            return docs;
        }

        private static string Id(JsonElement req)
        {
            string id = req.GetProperty("id").GetString() ?? "";
            if (id.Length == 0) throw new InvalidOperationException("id is required.");
            return id;
        }

        private static JsonArray Entries(IEnumerable<KeyValuePair<string, Doc>> docs)
        {
            return new JsonArray(docs.Select(d => (JsonNode?)(d.Value.Deleted
                ? new JsonObject { ["id"] = d.Key, ["updatedAt"] = d.Value.UpdatedAt, ["deleted"] = true }
                : new JsonObject { ["id"] = d.Key, ["data"] = d.Value.Data.DeepClone(), ["updatedAt"] = d.Value.UpdatedAt })).ToArray());
        }

        // Server write time in milliseconds, kept strictly increasing so a change cursor never
        // skips two writes made in the same millisecond.
        private long NextStamp()
        {
            _lastStamp = Math.Max(_lastStamp + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return _lastStamp;
        }
    }
}
