/*
 * Stand-in for the request builders and mapping attributes of the 1.x search client (NEST 1.x),
 * which no registry serves. PutMappingDescriptor builds a type's mapping from a class's public
 * properties by reflection, as MapFromAttributes asks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

using Elasticsearch.Net;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nest
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ElasticTypeAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public enum FieldIndexOption
    {
        Analyzed,
        NotAnalyzed
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ElasticPropertyAttribute : Attribute
    {
        public FieldIndexOption Index { get; set; }

        public bool OmitNorms { get; set; }
    }

    public class SearchDescriptor<T>
    {
        internal string IndexName { get; private set; }
        internal string TypeName { get; private set; }
        internal SearchType SearchTypeName { get; private set; }
        internal string ScrollTime { get; private set; }
        internal JObject Body { get; } = new JObject();

        public SearchDescriptor<T> Index(string index) { IndexName = index; return this; }
        public SearchDescriptor<T> Type(string type) { TypeName = type; return this; }
        public SearchDescriptor<T> From(int from) { Body["from"] = from; return this; }
        public SearchDescriptor<T> Size(int size) { Body["size"] = size; return this; }
        public SearchDescriptor<T> MatchAll() { Body["query"] = new JObject(new JProperty("match_all", new JObject())); return this; }
        public SearchDescriptor<T> SearchType(SearchType searchType) { SearchTypeName = searchType; return this; }
        public SearchDescriptor<T> Scroll(string scrollTime) { ScrollTime = scrollTime; return this; }
    }

    public class DeleteMappingDescriptor<T>
    {
        internal string IndexName { get; private set; }
        internal string TypeName { get; private set; }

        public DeleteMappingDescriptor<T> Index(string index) { IndexName = index; return this; }
        public DeleteMappingDescriptor<T> Type(string type) { TypeName = type; return this; }
    }

    public class PutMappingDescriptor<T>
    {
        internal string TypeName { get; private set; }
        internal JObject Properties { get; private set; }

        public PutMappingDescriptor<T> Type(string type) { TypeName = type; return this; }

        public PutMappingDescriptor<T> MapFromAttributes()
        {
            Properties = PropertiesOf(typeof(T));
            return this;
        }

        private static JObject PropertiesOf(Type type)
        {
            var properties = new JObject();
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Only int, long, double, bool and DateTime get their own core type in this stub,
                // and every other type, such as float or a class that is not a List, falls to
                // "string". NEST instead maps float as "float" and a class-typed property as an
                // object with its own properties.
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                JObject field;
                if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    field = new JObject(new JProperty("type", "object"), new JProperty("properties", PropertiesOf(propertyType.GetGenericArguments()[0])));
                }
                else
                {
                    field = new JObject(new JProperty("type", CoreTypeOf(propertyType)));
                }

                var attribute = property.GetCustomAttribute<ElasticPropertyAttribute>();
                if (attribute != null && attribute.Index == FieldIndexOption.NotAnalyzed)
                {
                    field["index"] = "not_analyzed";
                }
                if (attribute != null && attribute.OmitNorms)
                {
                    field["omit_norms"] = true;
                }
                // The field keeps the C# property name as written, whereas NEST by default
                // camel-cases it, so a property SiteName is mapped as "SiteName" here but as
                // "siteName" by NEST.
                properties[property.Name] = field;
            }
            return properties;
        }

        private static string CoreTypeOf(Type type)
        {
            if (type == typeof(int)) return "integer";
            if (type == typeof(long)) return "long";
            if (type == typeof(double)) return "double";
            if (type == typeof(bool)) return "boolean";
            if (type == typeof(DateTime)) return "date";
            return "string";
        }
    }

    public interface IBulkRequest
    {
        IList<JObject> Operations { get; }
    }

    public class BulkIndexDescriptor<T>
    {
        internal JObject Action { get; } = new JObject();
        internal object Source { get; private set; }

        public BulkIndexDescriptor<T> Document(T document) { Source = document; return this; }
        public BulkIndexDescriptor<T> Index(string index) { Action["_index"] = index; return this; }
        public BulkIndexDescriptor<T> Type(string type) { Action["_type"] = type; return this; }
        public BulkIndexDescriptor<T> Id(string id) { Action["_id"] = id; return this; }
    }

    public class BulkDescriptor : IBulkRequest
    {
        private readonly List<JObject> operations = new List<JObject>();
        private readonly List<object> documents = new List<object>();

        internal bool Refreshes { get; private set; }

        IList<JObject> IBulkRequest.Operations
        {
            get { return operations; }
        }

        public BulkDescriptor Refresh()
        {
            Refreshes = true;
            return this;
        }

        public BulkDescriptor Index<T>(Func<BulkIndexDescriptor<T>, BulkIndexDescriptor<T>> selector) where T : class
        {
            var index = selector(new BulkIndexDescriptor<T>());
            operations.Add(new JObject(new JProperty("index", index.Action)));
            documents.Add(index.Source);
            return this;
        }

        /// <summary>
        /// Each operation's action line followed by its document, one JSON object a line.
        /// </summary>
        internal string Body()
        {
            var body = new StringBuilder();
            for (int i = 0; i < operations.Count; i++)
            {
                body.Append(operations[i].ToString(Formatting.None)).Append('\n');
                body.Append(JsonConvert.SerializeObject(documents[i])).Append('\n');
            }
            return body.ToString();
        }
    }
}
