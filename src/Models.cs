/*
 * Declares the record shapes whose NEST attributes define the search mappings that the upgrade
 * rebuilds after renaming fields. ElasticType gives each class the type name it is stored under.
 * ElasticProperty with NotAnalyzed makes a string field indexed as one exact term instead of being
 * split into words, which suits models, serial numbers and versions that are matched or grouped as
 * whole values. The prep tool passes each class to MapFromAttributes after deleting the old
 * mapping, so property names here must match the renamed field names written into the stored JSON.
 * The list element classes carry no type name and are mapped inside their parent's mapping.
 */
using Nest;
using System;
using System.Collections.Generic;

namespace ElasticSearch2xUpgrader
{
    /// <summary>
    /// Stored under the sites type; before the upgrade its name field is renamed to siteName and
    /// the mapping is rebuilt from this class.
    /// </summary>
    [ElasticType(Name = "sites")]
    public class site
    {
        public int siteId { get; set; }

        /// <summary>
        /// Nullable, unlike siteId, so a site record may have no parent value.
        /// </summary>
        public int? parentSiteId { get; set; }

        /// <summary>
        /// The upgrade check looks for siteName in this type's mapping and treats its presence as
        /// proof that the index was already converted, so renaming or removing this property
        /// changes that check.
        /// </summary>
        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string siteName { get; set; }

        public int clientBeaconIntervalSeconds { get; set; }

        /// <summary>
        /// Nullable, unlike the beacon interval above, so a site may carry no overdue interval.
        /// </summary>
        public int? clientOverdueIntervalSeconds { get; set; }

    }

    /// <summary>
    /// Stored under the systems type; physicalProcessorName is the target of the rename from
    /// processor for this type.
    /// </summary>
    [ElasticType(Name = "systems")]
    public class systemReport
    {
        public int clientId { get; set; }

        public DateTime reportTimestampUtc { get; set; }

        public string zenveRoClientVersion { get; set; }

        public string hostname { get; set; }

        public string domain { get; set; }

        public string operatingSystemName { get; set; }

        public string operatingSystemServicePack { get; set; }

        public string operatingSystemVersion { get; set; }

        public string operatingSystemArchitecture { get; set; }

        /// <summary>
        /// Receives the value that older records stored under processor, which clashes with the
        /// clients type's processor field.
        /// </summary>
        public string physicalProcessorName { get; set; }

        public int physicalProcessors { get; set; }

        public int logicalProcessors { get; set; }

        public long physicalMemory { get; set; }

        public long availablePhysicalMemory { get; set; }

        public string timeZone { get; set; }

        public double upTime { get; set; }

        public string defaultIpAddress { get; set; }

        public long systemDriveFreeSpace { get; set; }

        /// <summary>
        /// Each element is a systemReportNetworkInterface, whose own lists of addresses and
        /// gateways are mapped as fields inside this type rather than as separate types.
        /// </summary>
        public List<systemReportNetworkInterface> networkInterfaces { get; set; }

    }

    public class systemReportNetworkGateway
    {
        public string gatewayAddress { get; set; }
    }

    public class systemReportNetworkInterface
    {
        public string adapter { get; set; }

        public string name { get; set; }

        public string operationalStatus { get; set; }

        public string speed { get; set; }

        public string dhcp { get; set; }

        public string macAddress { get; set; }

        /// <summary>
        /// Several addresses per interface, each pairing an address with its subnet mask.
        /// </summary>
        public List<systemReportNetworkIpAddress> ipAddresses { get; set; }

        public List<systemReportNetworkGateway> gateways { get; set; }
    }

    public class systemReportNetworkIpAddress
    {
        public string ipAddress { get; set; }

        public string subnetMask { get; set; }
    }

    /// <summary>
    /// Stored under gscServers; model and serialNumber are renamed to nvrModel and nvrSerialNumber
    /// here, since other types also use model and serialNumber.
    /// </summary>
    [ElasticType(Name = "gscServers")]
    public class gscServer
    {
        public int clientId { get; set; }

        public DateTime reportTimestampUtc { get; set; }

        /// <summary>
        /// Exact-term indexing keeps a multi-word model string as one value, so it can be matched
        /// or grouped whole.
        /// </summary>
        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string nvrModel { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string softwareVersion { get; set; }

        public int cameraCount { get; set; }

        public long databaseSize { get; set; }

        public long databaseFreeSpace { get; set; }

        public DateTime oldestVideoUtc { get; set; }

        public double archiveDepthHours { get; set; }

        public double recordingThroughputKBPerSecond { get; set; }

        public double videoSamplesPerSecond { get; set; }

        public string nvrSerialNumber { get; set; }

        public string orderNumber { get; set; }

        public string assemblyNumber { get; set; }

        public string dongleSerialNumber { get; set; }

        /// <summary>
        /// Each license pairs a name with a count, mapped as fields inside this type.
        /// </summary>
        public List<gscServerLicense> licenses { get; set; }

    }

    /// <summary>
    /// Has only a constructor with parameters; Json.NET can still build it by matching the
    /// parameter names name and count to the JSON keys.
    /// </summary>
    public class gscServerLicense
    {
        public gscServerLicense(string name, long count)
        {
            this.name = name;
            this.count = count;
        }

        public string name { get; set; }

        public long count { get; set; }

    }

    /// <summary>
    /// Stored under the arrays type; the older name field becomes arrayName during the upgrade.
    /// </summary>
    [ElasticType(Name = "arrays")]
    public class array
    {
        public int clientId { get; set; }

        public DateTime reportTimestampUtc { get; set; }

        public int pluginId { get; set; }

        /// <summary>
        /// An ordinary string field of the record, unrelated to the search index the record is
        /// stored in.
        /// </summary>
        public string index { get; set; }

        public string controller { get; set; }

        public string arrayName { get; set; }

        public long size { get; set; }

        public string status { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string arrayType { get; set; }

        public int noOfDisks { get; set; }
    }

    /// <summary>
    /// Stored under the controllers type; model and serialNumber become controllerModel and
    /// controllerSerialNumber, which are indexed as exact terms.
    /// </summary>
    [ElasticType(Name = "controllers")]
    public class controller
    {
        public int clientId { get; set; }

        public DateTime reportTimestampUtc { get; set; }

        public int pluginId { get; set; }

        public string index { get; set; }

        public string vendor { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string controllerModel { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string controllerSerialNumber { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string firmware { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string bios { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string hardware { get; set; }
    }

    /// <summary>
    /// Stored under the clients type; processor is renamed to processorType before the mapping is
    /// rebuilt from this class.
    /// </summary>
    [ElasticType(Name = "clients")]
    public class client
    {
        public int clientId { get; set; }

        /// <summary>
        /// OmitNorms drops field-length data, so these exact-term fields take no part in
        /// length-based scoring and use less index space.
        /// </summary>
        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string clientReference { get; set; }

        public int siteId { get; set; }

        public string name { get; set; }

        public int connectionStatus { get; set; }

        public DateTime? lastConnected { get; set; }

        public DateTime? lastDisconnected { get; set; }

        public int beaconIntervalSeconds { get; set; }

        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string ipAddress { get; set; }

        public string machineName { get; set; }

        public string timeZone { get; set; }

        public double? upTimeDays { get; set; }

        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string gscModel { get; set; }

        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string gscSerialNumber { get; set; }

        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string gscOrderNumber { get; set; }

        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string gscAssemblyNumber { get; set; }

        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string gscDongleSerialNumber { get; set; }

        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string gscSoftwareVersion { get; set; }

        public long? gscDatabaseSize { get; set; }

        public int? gscCameraCount { get; set; }

        public double? gscArchiveDepthDays { get; set; }

        public double? gscRequiredArchiveDepthDays { get; set; }

        public DateTime? gscLastSetupTimestampUtc { get; set; }

        public long? gscLastSetupSize { get; set; }

        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string operatingSystem { get; set; }

        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string processorType { get; set; }

        /// <summary>
        /// Kept as an exact-term string rather than a number, so values are compared as whole text.
        /// </summary>
        [ElasticProperty(OmitNorms = true, Index = FieldIndexOption.NotAnalyzed)]
        public string processorCount { get; set; }

        public long? memory { get; set; }

        public int? hardDriveCount { get; set; }

        public double? utilizationCpu { get; set; }

        public double? utilizationMemory { get; set; }

        public bool? autoUpdate { get; set; }

        public string zenveRoClientVersion { get; set; }
    }

    /// <summary>
    /// Stored under the cameras type; the older name field becomes cameraName during the upgrade.
    /// </summary>
    [ElasticType(Name = "cameras")]
    public class camera
    {
        public int clientId { get; set; }

        public DateTime reportTimestampUtc { get; set; }

        /// <summary>
        /// Exact-term indexing so an instance value is matched as a whole string.
        /// </summary>
        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string instance { get; set; }

        public long mediaChannelId { get; set; }

        public long globalNumber { get; set; }

        public bool active { get; set; }

        public bool? sync { get; set; }

        public bool? contrast { get; set; }

        public bool? cpa { get; set; }

        public bool isPTZ { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string cameraName { get; set; }

        public string cameraDescription { get; set; }

        public bool ipCamera { get; set; }

        public string ipCameraAddress { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string hardwareName { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string hardwareType { get; set; }

        [ElasticProperty(Index = FieldIndexOption.NotAnalyzed)]
        public string hardwareSubType { get; set; }
    }
}
