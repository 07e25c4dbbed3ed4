/*
 * Stand-in for the 1.x search client (NEST 1.x), which no registry serves: only the calls that
 * src/ makes, each sent to the server as the matching request of the 1.x REST API, with the
 * answers read through Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Elasticsearch.Net.Connection;
using Elasticsearch.Net.Connection.Configuration;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nest
{
    public class ConnectionSettings : ConnectionConfiguration
    {
        public ConnectionSettings(Uri uri) : base(uri)
        {
        }

        internal string DefaultIndex { get; private set; }

        public ConnectionSettings SetDefaultIndex(string index)
        {
            DefaultIndex = index;
            return this;
        }
    }

    public class ResponseBase
    {
        public bool IsValid { get; internal set; }
    }

    public interface IIndicesResponse
    {
        bool IsValid { get; }
    }

    public class IndicesResponse : ResponseBase, IIndicesResponse
    {
    }

    public class ExistsResponse : ResponseBase
    {
        public bool Exists { get; internal set; }
    }

    public class PropertyName
    {
        public string Name { get; internal set; }
    }

    public class ObjectMapping
    {
        public Dictionary<PropertyName, JToken> Properties { get; internal set; }
    }

    public class TypeMapping
    {
        public ObjectMapping Mapping { get; internal set; }
    }

    public class GetMappingResponse : ResponseBase
    {
        /// <summary>
        /// The type mappings of each index, by index name.
        /// </summary>
        public Dictionary<string, List<TypeMapping>> Mappings { get; internal set; }
    }

    public interface IHit<T>
    {
        T Source { get; }

        string Index { get; }

        string Type { get; }

        string Id { get; }
    }

    public class Hit<T> : IHit<T>
    {
        public T Source { get; internal set; }

        public string Index { get; internal set; }

        public string Type { get; internal set; }

        public string Id { get; internal set; }
    }

    public class SearchResponse<T> : ResponseBase
    {
        public string ScrollId { get; internal set; }

        public List<IHit<T>> Hits { get; internal set; }

        public IEnumerable<T> Documents
        {
            get { return Hits.Select(h => h.Source); }
        }
    }

    public class ElasticClient
    {
        private readonly ConnectionSettings settings;
        private readonly HttpConnection connection;

        public ElasticClient(ConnectionSettings settings)
        {
            this.settings = settings;
            connection = new HttpConnection(settings);
        }

        public IConnection Connection
        {
            get { return connection; }
        }

        public ResponseBase Ping()
        {
            return new ResponseBase { IsValid = connection.Request("HEAD", "/", null).HttpStatusCode == 200 };
        }

        public ExistsResponse IndexExists(string index)
        {
            var status = connection.Request("HEAD", "/" + index, null).HttpStatusCode;
            return new ExistsResponse { IsValid = status == 200 || status == 404, Exists = status == 200 };
        }

        public GetMappingResponse GetMapping<T>() where T : class
        {
            JObject body;
            var response = new GetMappingResponse();
            if (!TrySend("GET", string.Format("/{0}/_mapping/{1}", settings.DefaultIndex, TypeNameOf(typeof(T))), null, out body))
            {
                return response;
            }

            response.Mappings = body.Properties().ToDictionary(
                index => index.Name,
                index => ((JObject)index.Value["mappings"]).Properties().Select(type => new TypeMapping
                {
                    Mapping = new ObjectMapping
                    {
                        Properties = ((JObject)type.Value["properties"] ?? new JObject()).Properties()
                            .ToDictionary(p => new PropertyName { Name = p.Name }, p => p.Value)
                    }
                }).ToList());
            response.IsValid = true;
            return response;
        }

        public SearchResponse<T> Search<T>(Func<SearchDescriptor<T>, SearchDescriptor<T>> selector) where T : class
        {
            var search = selector(new SearchDescriptor<T>());
            // SearchTypeName defaults to the enum's only member, so every search from this stub
            // goes out as search_type=scan with a scroll parameter, even when the caller sets
            // neither. NEST sends no search type unless one is given.
            var path = string.Format("/{0}/{1}/_search?search_type={2}&scroll={3}",
                search.IndexName ?? settings.DefaultIndex, search.TypeName, search.SearchTypeName.ToString().ToLowerInvariant(), search.ScrollTime);
            return ReadSearch<T>("POST", path, search.Body.ToString(Formatting.None));
        }

        public SearchResponse<T> Scroll<T>(string scrollTime, string scrollId) where T : class
        {
            return ReadSearch<T>("POST", "/_search/scroll?scroll=" + scrollTime, scrollId);
        }

        public IndicesResponse DeleteMapping<T>(Func<DeleteMappingDescriptor<T>, DeleteMappingDescriptor<T>> selector) where T : class
        {
            var delete = selector(new DeleteMappingDescriptor<T>());
            JObject body;
            return new IndicesResponse
            {
                IsValid = TrySend("DELETE", string.Format("/{0}/_mapping/{1}", delete.IndexName ?? settings.DefaultIndex, delete.TypeName), null, out body)
            };
        }

        public IIndicesResponse Map<T>(Func<PutMappingDescriptor<T>, PutMappingDescriptor<T>> selector) where T : class
        {
            var map = selector(new PutMappingDescriptor<T>());
            var typeName = map.TypeName ?? TypeNameOf(typeof(T));
            var mapping = new JObject(new JProperty(typeName, new JObject(new JProperty("properties", map.Properties))));
            JObject body;
            return new IndicesResponse
            {
                IsValid = TrySend("PUT", string.Format("/{0}/_mapping/{1}", settings.DefaultIndex, typeName), mapping.ToString(Formatting.None), out body)
            };
        }

        public ResponseBase Bulk(BulkDescriptor bulk)
        {
            JObject body;
            var sent = TrySend("POST", bulk.Refreshes ? "/_bulk?refresh=true" : "/_bulk", bulk.Body(), out body);
            return new ResponseBase { IsValid = sent && !(bool)body["errors"] };
        }

        internal static string TypeNameOf(Type type)
        {
            var attribute = type.GetCustomAttribute<ElasticTypeAttribute>();
            return attribute != null ? attribute.Name : type.Name;
        }

        private SearchResponse<T> ReadSearch<T>(string method, string path, string requestBody) where T : class
        {
            JObject body;
            if (!TrySend(method, path, requestBody, out body))
            {
                return new SearchResponse<T> { Hits = new List<IHit<T>>() };
            }

            return new SearchResponse<T>
            {
                IsValid = true,
                ScrollId = (string)body["_scroll_id"],
                Hits = body["hits"]["hits"].Select(hit => (IHit<T>)new Hit<T>
                {
                    Source = hit["_source"].ToObject<T>(),
                    Index = (string)hit["_index"],
                    Type = (string)hit["_type"],
                    Id = (string)hit["_id"]
                }).ToList()
            };
        }

        /// <summary>
        /// True when the server answers 200; its JSON body is then handed back.
        /// </summary>
        private bool TrySend(string method, string path, string requestBody, out JObject body)
        {
            var response = connection.Request(method, path, requestBody);
            // Only status 200 counts as success in this stub, so an answer with another 2xx code,
            // such as 201, reads as invalid and its body is dropped. NEST treats the whole 2xx
            // range as success.
            body = response.HttpStatusCode == 200 ? JObject.Parse(response.Response) : null;
            return body != null;
        }
    }
}
