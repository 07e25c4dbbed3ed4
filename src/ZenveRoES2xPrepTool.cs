/*
 * Prepares a stored health index for a version 2 search server by renaming field names that clash
 * across record types and rebuilding each type's mapping. A static connection factory builds a
 * fresh client on every call from a shared server address that callers must set first. Log
 * messages go both to the Windows event log and to the console. The prep tool's check methods
 * report whether the server answers, whether the index exists, whether the server is version 2 or
 * later, and whether the site mapping already holds siteName. PrepareIndex builds the rename list
 * and then, type by type, reads every document, renames fields in memory, deletes and recreates
 * the mapping from the model attributes, and writes the documents back in bulk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.ServiceProcess;

using Elasticsearch.Net;
using Elasticsearch.Net.Connection;
using Elasticsearch.Net.Connection.Configuration;

using Nest;

using Newtonsoft.Json.Linq;

namespace ElasticSearch2xUpgrader
{
    public static class EventLogOutput
    {
        /// <summary>
        /// Logs with event id 0.
        /// </summary>
        public static void AddLogEntry(EventLogEntryType entryType, string message, params object[] args)
        {
            AddLogEntry(entryType, 0, message, args);
        }

        public static void AddLogEntry(EventLogEntryType entryType, int eventId, string message, params object[] args)
        {
            // An empty or null message writes nothing to either output.
            if (string.IsNullOrEmpty(message)) { return; }

            // The message is a composite format string, so the args fill its numbered placeholders
            // before the text goes to both outputs.
            string messageToLog = string.Format(message, args);
            EventLog.WriteEntry("ElasticSearch2xUpgrader", messageToLog, entryType, eventId);
            Console.WriteLine(string.Format("{0} - {1}.", entryType, messageToLog));
        }
    }

    /// <summary>
    /// Every call to CreateConnection reads ElasticSearchServerAddress, so the address must be set
    /// before any check or upgrade runs; new Uri throws when it is null or malformed.
    /// </summary>
    public static class ZenveRoElasticSearchConnection
    {
        static ZenveRoElasticSearchConnection()
        {
            IndexName = "zenvero";
        }

        public static ElasticClient CreateConnection()
        {
            var esUri = new Uri(ElasticSearchServerAddress);
            // The default index lets calls such as GetMapping and Search find the index even when
            // they do not name it.
            return new ElasticClient(new ConnectionSettings(esUri).SetDefaultIndex(IndexName));
        }

        public static string ElasticSearchServerAddress { get; set; }

        public static string IndexName { get; private set; }
    }

    public class ZenveRoES2xPrepTool
    {
        /// <summary>
        /// Filled by InitializeRenameActionList; RenameFields reads it, so it must be built first.
        /// </summary>
        private List<RenameTypeField> renameActions;

        internal void PrepareIndex()
        {
            // The list has to exist before RenameFields groups its entries by type.
            InitializeRenameActionList();
            RenameFields();
        }

        internal bool DoesInstanceExist()
        {
            var client = ZenveRoElasticSearchConnection.CreateConnection();

            try
            {
                // IsValid is false when the server answers with an error, and a host that cannot
                // be reached raises WebException, so both cases end as false.
                return client.Ping().IsValid;
            }
            catch (WebException)
            {
                return false;//Host not found... most likely the ES instance doesn't exist
            }
        }

        internal bool IsServerUpgraded()
        {
            var isServerUpgraded = false;

            try
            {
                var connection = ZenveRoElasticSearchConnection.CreateConnection();
                // A raw GET of the server root, whose JSON body carries the version number read
                // below.
                var result = connection.Connection.Get(new Uri(ZenveRoElasticSearchConnection.ElasticSearchServerAddress));
                result.Wait();

                // Any status other than 200, or a missing result, leaves the default false.
                if (result.IsCompleted && result.Result?.HttpStatusCode == 200)
                {
                    using (var sr = new StreamReader(result.Result.Response))
                    {
                        var infoResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<ElasticsearchServerInfo>(sr.ReadToEnd());

                        if (infoResponse != null)
                        {
                            // True from version 2.0 onward: "1.7.3" parses below 2.0 and gives
                            // false, while "2.1.0" gives true.
                            isServerUpgraded = Version.Parse(infoResponse.version.number) >= new Version(2, 0); //Regardless of patch, all 2.0 name changes apply
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return isServerUpgraded;
        }

        internal bool IsIndexUpgraded()
        {
            var doesSiteNameAlreadyExist = false;

            var client = ZenveRoElasticSearchConnection.CreateConnection();
            // Reads the current mapping of the sites type in the default index.
            var mappingResponse = client.GetMapping<site>();

            if ((mappingResponse != null) && mappingResponse.IsValid)
            {
                //Check to see if 'siteName' already exists as we know 'name' was mapped to this; hence this serves basically as our upgrade flag
                if (mappingResponse.Mappings.Any(m => m.Value.Any(t => t.Mapping.Properties.Any(p => p.Key.Name == "siteName"))))
                {
                    doesSiteNameAlreadyExist = true;
                }
            }

            return doesSiteNameAlreadyExist;
        }

        /// <summary>
        /// Separates "index absent" (false) from "could not ask" (exception), so callers can stop
        /// rather than treat a failed request as a missing index.
        /// </summary>
        internal bool DoesIndexExist()
        {
            var client = ZenveRoElasticSearchConnection.CreateConnection();
            var indexExistsResponse = client.IndexExists(ZenveRoElasticSearchConnection.IndexName);
            if (indexExistsResponse.IsValid)
            {
                return indexExistsResponse.Exists;
            }
            else
            {
                throw new Exception("! Failed to determine if the ZenveRo index exists on the Elasticsearch server.");
            }
        }

        /// <summary>
        /// Each entry names a stored type, the old field, the new field and the method that
        /// rebuilds that type's mapping; several entries can share a type, and RenameFields takes
        /// the mapper from the first entry of each type.
        /// </summary>
        private void InitializeRenameActionList()
        {
            renameActions = new List<RenameTypeField>();

            renameActions.Add(new RenameTypeField(MapControllers, "controllers", "model", "controllerModel"));
            renameActions.Add(new RenameTypeField(MapControllers, "controllers", "serialNumber", "controllerSerialNumber"));

            renameActions.Add(new RenameTypeField(MapGscServers, "gscServers", "model", "nvrModel"));
            renameActions.Add(new RenameTypeField(MapGscServers, "gscServers", "serialNumber", "nvrSerialNumber"));

            renameActions.Add(new RenameTypeField(MapArray, "arrays", "name", "arrayName"));

            renameActions.Add(new RenameTypeField(MapCameras, "cameras", "name", "cameraName"));

            renameActions.Add(new RenameTypeField(MapSites, "sites", "name", "siteName"));

            renameActions.Add(new RenameTypeField(MapClients, "clients", "processor", "processorType"));
            renameActions.Add(new RenameTypeField(MapClients, "clients", "name", "clientName"));

            renameActions.Add(new RenameTypeField(MapSystemReports, "systems", "processor", "physicalProcessorName"));
        }

        /// <summary>
        /// Per distinct type: reads all documents into memory, renames their fields, deletes the
        /// type's mapping, recreates it from the model class and re-indexes the documents under
        /// their original ids. Deleting a mapping on a 1.x server also removes that type's
        /// documents, so the in-memory list is the only copy until the bulk writes succeed.
        /// </summary>
        private void RenameFields()
        {
            foreach (var type in renameActions.Select(a => a.TypeName).Distinct())
            {
                EventLogOutput.AddLogEntry(EventLogEntryType.Information, string.Format("Updating the {0} type.", type));

                var client = ZenveRoElasticSearchConnection.CreateConnection();

                // A scan search returns no hits in its first response, only a scroll id; the size
                // applies per shard, and the documents arrive through the scroll calls that
                // follow.
                var batchResponse = client.Search<dynamic>(c => c.Index(ZenveRoElasticSearchConnection.IndexName).Type(type)
                                                                  .From(0)
                                                                  .Size(1000)  //Expecting to use 1000 here just to limit the amount being created/retrieved; if more expands we'll address it then)
                                                                  .MatchAll()
                                                                  .SearchType(SearchType.Scan)
                                                                  .Scroll("1m")); //Has to retrieve ALL values already in index; yields returning just "HitsMetaData" with no content for items

                if (!batchResponse.IsValid)
                {
                    throw new Exception(string.Format("Failed to select the '{0}' data from ElasticSearch.", type));
                }

                var documents = new List<IHit<dynamic>>();

                // Each scroll call keeps the cursor open for four more seconds and passes on the
                // scroll id that the page before returned; an empty page ends the loop.
                var results = client.Scroll<dynamic>("4s", batchResponse.ScrollId);

                while (results.Documents.Any())
                {
                    documents.AddRange(results.Hits);
                    results = client.Scroll<dynamic>("4s", results.ScrollId);
                }

                foreach (var hit in documents)
                {
                    foreach (var mapping in renameActions.Where(a => a.TypeName == type))
                    {
                        // Relies on the dynamic source being a Json.NET JObject, so properties can
                        // be read, added and removed in place.
                        JObject jsonValue = hit.Source as JObject; //We presume ALL hits will already use JSON even if they don't explicitly map to a real type; we need this for 2.0
                        var fieldIfExists = jsonValue.Property(mapping.SourceField);
                        var fieldIfAlreadyExists = jsonValue.Property(mapping.DestinationField);

                        // Only documents that still hold the old field change. For example,
                        // cameras {"name":"A"} becomes {"cameraName":"A"}, and
                        // {"name":"A","cameraName":"B"} also ends as {"cameraName":"A"}, because
                        // the old field's value wins.
                        if (fieldIfExists != null)
                        {
                            if (fieldIfAlreadyExists == null) //Add a new field
                            {
                                jsonValue.Add(mapping.DestinationField, jsonValue[mapping.SourceField]);
                                // Removing the old field keeps it out of the document written
                                // back, so the rebuilt mapping does not get it again.
                                jsonValue.Remove(mapping.SourceField); //We NEED to remove the old item so that it can be reselected
                            }
                            else //Remove the need to check anymore by removing and adding it again
                            {
                                jsonValue.Remove(mapping.DestinationField);
                                jsonValue.Add(mapping.DestinationField, jsonValue[mapping.SourceField]);
                                jsonValue.Remove(mapping.SourceField); //We NEED to remove the old item so that it can be reselected
                            }
                        }
                    }
                }

                // The old mapping must be gone before the class mapping with the new field names
                // can be applied to this type.
                var mapDeleteResponse = client.DeleteMapping<dynamic>(c => c.Index(ZenveRoElasticSearchConnection.IndexName).Type(type));
                if (!mapDeleteResponse.IsValid)
                {
                    throw new Exception(string.Format("Failed to delete the '{0}' mapping from ElasticSearch.", type));
                }

                var typeMapping = renameActions.FirstOrDefault(a => a.TypeName == type);

                if (typeMapping == null)
                {
                    throw new Exception(string.Format("Failed to get the mapper for the '{0}' type.", type));
                }

                // Rebuilds the mapping from the attributes of the model class; a failure stops the
                // run before any documents are written back.
                if (!typeMapping.TypeMapper(client, typeMapping.TypeName).IsValid)
                {
                    throw new Exception(string.Format("Failed to get the mapper for the '{0}' type.", type));
                }

                // Batches of 1000: 2500 documents give Math.Ceiling(2.5) = 3 cycles of 1000, 1000
                // and 500; zero documents give no cycles.
                var bulkCycles = (int)Math.Ceiling(documents.Count / 1000f);
                for (int i = 0; i < bulkCycles; i++)
                {
                    var docBatch = new BulkDescriptor();
                    // Refresh makes the written documents searchable as soon as the bulk call
                    // returns.
                    docBatch.Refresh(); //This is IMPORTANT as without it, just like bulk insertion, the items won't be inserted right away

                    foreach (var hit in documents.Skip(i * 1000).Take(1000))
                    {
                        // Index, type and id come from the original hit, so each document replaces
                        // itself under the new mapping.
                        docBatch.Index<dynamic>(o => o.Document(hit.Source).Index(hit.Index).Type(hit.Type).Id(hit.Id));
                    }

                    // A batch with no operations is not sent.
                    if (((IBulkRequest)docBatch).Operations.Count > 0)
                    {
                        var indexResponse = client.Bulk(docBatch);
                        if (!indexResponse.IsValid)
                        {
                            throw new Exception(string.Format("Failed to insert the '{0}' data back to ElasticSearch.", type));
                        }
                    }
                }

                Console.WriteLine(String.Format("Updated {0:N0} {1} record(s).", documents.Count, type));
            }
        }

        /// <summary>
        /// MapFromAttributes builds the mapping from the class's properties and attributes, and
        /// Type overrides the stored type name with the name taken from the rename list.
        /// </summary>
        private IIndicesResponse MapArray(ElasticClient client, string typeName)
        {
            return client.Map<array>(i => i.MapFromAttributes().Type(typeName));
        }

        private IIndicesResponse MapControllers(ElasticClient client, string typeName)
        {
            return client.Map<controller>(i => i.MapFromAttributes().Type(typeName));
        }

        private IIndicesResponse MapGscServers(ElasticClient client, string typeName)
        {
            return client.Map<gscServer>(i => i.MapFromAttributes().Type(typeName));
        }

        private IIndicesResponse MapSites(ElasticClient client, string typeName)
        {
            return client.Map<site>(i => i.MapFromAttributes().Type(typeName));
        }

        private IIndicesResponse MapClients(ElasticClient client, string typeName)
        {
            return client.Map<client>(i => i.MapFromAttributes().Type(typeName));
        }

        private IIndicesResponse MapCameras(ElasticClient client, string typeName)
        {
            return client.Map<camera>(i => i.MapFromAttributes().Type(typeName));
        }

        private IIndicesResponse MapSystemReports(ElasticClient client, string typeName)
        {
            return client.Map<systemReport>(i => i.MapFromAttributes().Type(typeName));
        }

        /// <summary>
        /// Shape of the server root JSON; property names match its keys so Json.NET binds them
        /// without attributes.
        /// </summary>
        public class ElasticsearchServerInfo
        {
            public string name { get; set; }
            public string cluster_name { get; set; }
            public ElasticsearchServerInfoVersion version { get; set; }
            public string tagline { get; set; }
        }

        public class ElasticsearchServerInfoVersion
        {
            /// <summary>
            /// Read by IsServerUpgraded through Version.Parse, so a plain dotted number such as
            /// "2.1.0" is what it expects.
            /// </summary>
            public string number { get; set; }
            public string build_hash { get; set; }
            public string build_timestamp { get; set; }
            public string build_snapshot { get; set; }
            public string lucene_version { get; set; }
        }
    }
}
