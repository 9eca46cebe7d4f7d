// Stand-in for Windows device enumeration and the WMI system driver query: both read the JSON
// device file that the environment variable TECHHUB_DEVICES names.
using System.Text.Json;

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    /// <summary>
    /// Enumerates the devices of a device class.
    /// </summary>
    public static class DeviceEnumeration
    {
        /// <summary>
        /// A device as enumeration reports it. ClassGuid and ProblemCode are read by the stand-ins only.
        /// </summary>
        public class DeviceInformation
        {
            public string DeviceId { get; set; } = string.Empty;
            public string? Name { get; set; }
            public bool IsPresent { get; set; }
            public string? Enumerator { get; set; }
            public string? Manufacturer { get; set; }
            public string? PDO { get; set; }
            public string? Service { get; set; }
            public string? PnPClass { get; set; }
            public string? DriverVersion { get; set; }
            public DateTime DriverDate { get; set; }
            public string? DriverProvider { get; set; }
            public string[]? HardwareIds { get; set; }
            public Guid ContainerIdGuid { get; set; }
            public Guid ClassGuid { get; set; }
            public int ProblemCode { get; set; }
        }

        /// <summary>
        /// Adds to the list every device of the class whose GUID is given.
        /// </summary>
        public static void GetAllDevInfoForClassGuid(string classGuid, List<DeviceInformation> devices)
        {
            var guid = Guid.Parse(classGuid);
            devices.AddRange(DeviceFile.Load().Devices.Where(device => device.ClassGuid == guid));
        }
    }

    /// <summary>
    /// Queries WMI for system driver properties.
    /// </summary>
    public static class WmiQueryHelper
    {
        /// <summary>
        /// The driver file of the system driver of a service, or null where there is none.
        /// </summary>
        public static string? QuerySystemDriverProperty(string service)
        {
            return DeviceFile.Load().SystemDrivers.GetValueOrDefault(service);
        }
    }

    /// <summary>
    /// The device file: the devices, and the driver file of each service's system driver.
    /// </summary>
    internal class DeviceFile
    {
        public List<DeviceEnumeration.DeviceInformation> Devices { get; set; } = new();
        public Dictionary<string, string> SystemDrivers { get; set; } = new();

        public static DeviceFile Load()
        {
            var path = Environment.GetEnvironmentVariable("TECHHUB_DEVICES")
                ?? throw new InvalidOperationException("TECHHUB_DEVICES names no device file");
            return JsonSerializer.Deserialize<DeviceFile>(File.ReadAllText(path))!;
        }
    }
}
