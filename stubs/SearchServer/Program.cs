/*
 * Stand-in for a 1.x search server, which no registry serves: the part of its REST API that the
 * client stand-in in stubs/Nest sends, with indexes, type mappings and documents held in memory.
 * Started as "mono SearchServer.exe [port] [version]", it listens on http://localhost:{port}/
 * (default 9200), reports the version given (default 1.7.6) and runs until ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SearchServer
{
    public class Program
    {
        private class StoredType
        {
            public JObject Properties = new JObject();
            public Dictionary<string, JObject> Documents = new Dictionary<string, JObject>();
        }

        private class OpenScroll
        {
            public string Index;
            public string Type;
            public List<KeyValuePair<string, JObject>> Hits;
            public int Size;
            public int Position;
        }

        private static readonly Dictionary<string, Dictionary<string, StoredType>> indexes = new Dictionary<string, Dictionary<string, StoredType>>();
        private static readonly Dictionary<string, OpenScroll> scrolls = new Dictionary<string, OpenScroll>();
        private static string version;

        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 9200;
            version = args.Length > 1 ? args[1] : "1.7.6";

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            Console.WriteLine("Search server {0} listening on http://localhost:{1}/", version, port);

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Respond(context);
                }
                catch (IOException)
                {
                    // The caller went away before the whole answer was written.
                }
            }
        }

        private static void Respond(HttpListenerContext context)
        {
            int status;
            JToken answer;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                status = Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath.Trim('/').Split('/'), body, out answer);
            }
            catch (Exception ex)
            {
                // Any failure while reading or handling a request, from malformed JSON to a bulk
                // action other than index, answers 400 with the exception's message, while a real
                // 1.x server gives each error its own status and error text.
                status = 400;
                answer = new JObject(new JProperty("error", ex.Message), new JProperty("status", status));
            }

            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            if (context.Request.HttpMethod != "HEAD")
            {
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private static int Handle(string method, string[] path, string body, out JToken answer)
        {
            answer = new JObject(new JProperty("acknowledged", true));
            if (path.Length == 1 && path[0] == "")
            {
                answer = JObject.FromObject(new
                {
                    status = 200,
                    name = "stand-in",
                    cluster_name = "elasticsearch",
                    version = new { number = version, build_hash = "", build_timestamp = "", build_snapshot = false, lucene_version = "" },
                    tagline = "You Know, for Search"
                });
                return 200;
            }
            if (method == "POST" && path[0] == "_bulk")
            {
                answer = Bulk(body);
                return 200;
            }
            if (method == "POST" && string.Join("/", path) == "_search/scroll")
            {
                return Scroll(body.Trim(), out answer);
            }

            Dictionary<string, StoredType> index;
            indexes.TryGetValue(path[0], out index);
            if (path.Length == 1 && method == "HEAD")
            {
                return index != null ? 200 : 404;
            }

            StoredType type = null;
            var typeName = path.Length == 3 ? path[path[1] == "_mapping" ? 2 : 1] : null;
            if (index != null && typeName != null)
            {
                index.TryGetValue(typeName, out type);
            }

            // /{index}/_mapping/{type} and /{index}/{type}/_search
            switch (typeName == null ? "" : method + " " + (path[1] == "_mapping" ? path[1] : path[2]))
            {
                case "PUT _mapping":
                    if (index == null)
                    {
                        break;
                    }
                    if (type == null)
                    {
                        index[typeName] = type = new StoredType();
                    }
                    foreach (var field in ((JObject)JObject.Parse(body)[typeName]["properties"]).Properties())
                    {
                        type.Properties[field.Name] = field.Value;
                    }
                    return 200;
                case "GET _mapping":
                    if (type == null)
                    {
                        break;
                    }
                    answer = new JObject(new JProperty(path[0], new JObject(new JProperty("mappings",
                        new JObject(new JProperty(typeName, new JObject(new JProperty("properties", type.Properties))))))));
                    return 200;
                case "DELETE _mapping":
                    if (type == null)
                    {
                        break;
                    }
                    index.Remove(typeName);
                    return 200;
                case "POST _search":
                    // The body's query is ignored, and every search answers as a scan does: no
                    // hits in the first response, with all of them left for scroll requests. A
                    // real 1.x server filters by the query and returns the first hits at once
                    // unless search_type is scan.
                    var search = JObject.Parse(body);
                    var scrollId = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                    var hits = type == null ? new List<KeyValuePair<string, JObject>>() : type.Documents.Skip((int?)search["from"] ?? 0).ToList();
                    // Scrolls never expire here, since the keep-alive in the URL is ignored; a
                    // real server frees a scroll context once its keep-alive passes.
                    scrolls[scrollId] = new OpenScroll { Index = path[0], Type = typeName, Hits = hits, Size = (int?)search["size"] ?? 10 };
                    answer = new JObject(new JProperty("_scroll_id", scrollId), new JProperty("hits", Hits(hits.Count, new JArray())));
                    return 200;
            }

            answer = new JObject(new JProperty("error", string.Format("No handler or no such index or type for {0} /{1}", method, string.Join("/", path))), new JProperty("status", 404));
            return 404;
        }

        /// <summary>
        /// Indexes each action line's document under its index, type and id, creating what is
        /// missing and mapping new top-level fields from their values.
        /// </summary>
        private static JObject Bulk(string body)
        {
            var lines = body.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var items = new JArray();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                // Only index actions are read. A real bulk body may also hold create, update or
                // delete actions; here those throw, and the request fails with 400 after the
                // earlier lines are already stored.
                var action = (JObject)JObject.Parse(lines[i])["index"];
                var document = JObject.Parse(lines[i + 1]);
                var indexName = (string)action["_index"];
                var typeName = (string)action["_type"];
                var id = (string)action["_id"] ?? Guid.NewGuid().ToString("N");

                Dictionary<string, StoredType> index;
                if (!indexes.TryGetValue(indexName, out index))
                {
                    indexes[indexName] = index = new Dictionary<string, StoredType>();
                }
                StoredType type;
                if (!index.TryGetValue(typeName, out type))
                {
                    index[typeName] = type = new StoredType();
                }

                foreach (var field in document.Properties().Where(f => type.Properties[f.Name] == null))
                {
                    var fieldType = DynamicTypeOf(field.Value);
                    if (fieldType != null)
                    {
                        type.Properties[field.Name] = new JObject(new JProperty("type", fieldType));
                    }
                }

                var created = !type.Documents.ContainsKey(id);
                type.Documents[id] = document;
                items.Add(new JObject(new JProperty("index", new JObject(
                    new JProperty("_index", indexName), new JProperty("_type", typeName), new JProperty("_id", id), new JProperty("status", created ? 201 : 200)))));
            }
            // took is fixed at 1 and errors at false, while a real server reports the time spent
            // and whether any item failed.
            return new JObject(new JProperty("took", 1), new JProperty("errors", false), new JProperty("items", items));
        }

        private static int Scroll(string scrollId, out JToken answer)
        {
            OpenScroll scroll;
            if (!scrolls.TryGetValue(scrollId, out scroll))
            {
                answer = new JObject(new JProperty("error", "No search context found for id [" + scrollId + "]"), new JProperty("status", 404));
                return 404;
            }

            var page = new JArray(scroll.Hits.Skip(scroll.Position).Take(scroll.Size).Select(hit => new JObject(
                new JProperty("_index", scroll.Index), new JProperty("_type", scroll.Type), new JProperty("_id", hit.Key),
                new JProperty("_score", 0), new JProperty("_source", hit.Value))));
            scroll.Position += page.Count;
            // Each page hands out a new scroll id and ends the old one, as a 1.x server may.
            var nextScrollId = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            scrolls.Remove(scrollId);
            scrolls[nextScrollId] = scroll;
            answer = new JObject(new JProperty("_scroll_id", nextScrollId), new JProperty("hits", Hits(scroll.Hits.Count, page)));
            return 200;
        }

        private static JObject Hits(int total, JArray hits)
        {
            return new JObject(new JProperty("total", total), new JProperty("max_score", 0), new JProperty("hits", hits));
        }

        /// <summary>
        /// The type a 1.x server's dynamic mapping gives a new field from its JSON value; an array
        /// takes its first element's type, and a null value maps nothing.
        /// </summary>
        private static string DynamicTypeOf(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.String: return "string";
                case JTokenType.Integer: return "long";
                case JTokenType.Float: return "double";
                case JTokenType.Boolean: return "boolean";
                case JTokenType.Object: return "object";
                case JTokenType.Array: return value.HasValues ? DynamicTypeOf(value.First) : null;
                default: return null;
            }
        }
    }
}
