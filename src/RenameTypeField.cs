/*
 * Holds one field rename: the type name, the source and destination field names, and a delegate
 * that takes a client and a string and returns an index-level response.
 */
using Nest;
using System;

namespace ElasticSearch2xUpgrader
{
    public class RenameTypeField
    {
        public  Func<ElasticClient, string, IIndicesResponse> TypeMapper;

        public string TypeName { get; set; }

        public string SourceField { get; set; }

        public string DestinationField { get; set; }

        public RenameTypeField(Func<ElasticClient, string, IIndicesResponse> mapper, string type, string source, string destination)
        {
            this.TypeMapper = mapper;
            this.TypeName = type;
            this.SourceField = source;
            this.DestinationField = destination;
        }
    }
}
