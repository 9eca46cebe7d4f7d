// Stand-in for the SDK's data types: the metadata, results, progress reports and telemetry
// records that the agent exchanges with its plug-ins.
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.Diagnostics.Metadata;
using Torritix.TechHub.Sdk.Metadata;
using UIEngine;

namespace Torritix.TechHub.Sdk.Metadata
{
    /// <summary>
    /// What the agent knows of a datatype.
    /// </summary>
    public record DatatypeMetadata(Guid Guid);
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class MetadataExtensions
    {
        /// <summary>
        /// The GUID that identifies the datatype.
        /// </summary>
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => metadata.Guid;
    }
}

namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// The mouse diagnostic's metadata.
    /// </summary>
    public static class MouseDiagnosticInfo
    {
        public static readonly Guid Guid = new("5b0f9a43-6f6e-4d8c-9a51-3f2b7c1e8d20");
    }
}

namespace Torritix.TechHub.Diagnostics.Metadata
{
    /// <summary>
    /// The kind of commodity that a telemetry record describes.
    /// </summary>
    public enum CommodityType
    {
        BusinessClient_Platform
    }
}

namespace Torritix.TechHub.Common
{
    /// <summary>
    /// The state or outcome of a test.
    /// </summary>
    public enum ResultType
    {
        Inprogress,
        Pass,
        Fail,
        NoDevice,
        DriverError,
        Other
    }

    /// <summary>
    /// A progress report of a diagnostic on one device.
    /// </summary>
    public class ProgressUpdate
    {
        public int OverallProgress { get; set; }
        public int Progress { get; set; }
        public Timestamp StartTime { get; set; } = new();
        public Duration? Duration { get; set; }
        public string TestName { get; set; } = string.Empty;
        public string TestKey { get; set; } = string.Empty;
        public ResultType Result { get; set; }
        public string ResultKey { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string StatusCode { get; set; } = string.Empty;
        public string REKey { get; set; } = string.Empty;
        public bool IsDiagnosticCompleted { get; set; }

        public ProgressUpdate Clone() => (ProgressUpdate)MemberwiseClone();
    }

    /// <summary>
    /// A datatype item of one device, as a diagnostic returns it.
    /// </summary>
    public record DiagnosticsDatatypeItem<T>(T Item, string ItemId, DateTimeOffset Time);

    /// <summary>
    /// A telemetry record in the agent's common format.
    /// </summary>
    public record CommodityDataCommonFormat(DatatypeMetadata Metadata, object Info, string ItemId, bool IsTestable,
        CommodityType CommodityType)
    {
        public static CommodityDataCommonFormat GetCommonType(DatatypeMetadata metadata, object info, string itemId,
            bool isTestable, CommodityType commodityType)
        {
            return new(metadata, info, itemId, isTestable, commodityType);
        }
    }
}

namespace Torritix.TechHub.TelemetryData
{
    /// <summary>
    /// The telemetry of one mouse.
    /// </summary>
    public class MouseDeviceInfo
    {
        public string? Name { get; set; }
        public bool IsPresent { get; set; }
        public string? DeviceID { get; set; }
        public string? Description { get; set; }
        public string? Enumerator { get; set; }
        public string? Manufacturer { get; set; }
        public string? PDO { get; set; }
        public string? Service { get; set; }
        public string? PnPClass { get; set; }
        public string? DriverName { get; set; }
        public string? DriverVersion { get; set; }
        public Timestamp? DriverDateTimeStamp { get; set; }
        public string? DriverProvider { get; set; }
        public RepeatedField<string> Capability { get; } = new();
        public RepeatedField<string> HardwareIds { get; } = new();
    }
}

namespace Torritix.TechHub.DiagnosticResults
{
    public enum MouseDiagnosticType
    {
        Functional
    }

    /// <summary>
    /// The outcome of a diagnostic.
    /// </summary>
    public class DiagnosticResult
    {
        public int Iteration { get; set; }
        public int TotalIterations { get; set; }
        public bool Result { get; set; }
        public string ResultString { get; set; } = string.Empty;
    }

    /// <summary>
    /// The result of the mouse diagnostic on one device.
    /// </summary>
    public class MouseDiagnosticResult
    {
        public DatatypeMetadata Metadata { get; } = new(new Guid("c3d6f0a8-2e4b-4f17-8b95-7a1d0e6c5b42"));
        public MouseDiagnosticType DiagnosticType { get; set; }
        public DiagnosticResult OverallResult { get; set; } = new();
    }

    /// <summary>
    /// What the agent hands to the mouse diagnostic.
    /// </summary>
    public class MouseDiagnosticArguments
    {
        public int AppProcessId { get; set; }
        public uiEngineServerInterfaces? UiEngineInterfaceProxy { get; set; }
        public MouseDiagnosticType DiagnosticType { get; set; }

        public MouseDiagnosticType GetDiagnosticType() => DiagnosticType;
    }
}
