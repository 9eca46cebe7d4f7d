/*
 * Enumerates mouse-class devices, builds a MouseDataEx for each, and converts those into
 * CommodityDataCommonFormat telemetry entries. CollectData checks cancellation once at the start
 * and then calls GetAllMouseData, which calls CreateMouseDataEx for each device; a device whose
 * conversion fails is logged and skipped. Every failure inside CollectData is caught and ends in
 * an empty list instead of an exception.
 */
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.Metadata;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.TelemetryData;
using Metadata = Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Plugins
{
    public interface IMouseRetriever

    {
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }
    public class MouseRetriever : IMouseRetriever
    {
        private readonly IDtpLog _log;
        /// <summary>
        /// Device class guid passed to DeviceEnumeration to select the mouse devices.
        /// </summary>
        private const string MouseGUID = "{4d36e96f-e325-11ce-bfc1-08002be10318}";


        public MouseRetriever(IDtpLog log)
        {
            _log = log;
        }

        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation is checked only here; a cancelled token throws, the exception is
                // caught below, and the call returns an empty list like any other failure.
                cancellationToken.ThrowIfCancellationRequested();
                var mice = GetAllMouseData();
                // GetAllMouseData returns null when no device is found and an empty list when
                // every device failed to convert; both cases give an empty result.
                if (mice == null || mice.Count == 0)
                {
                    return new();
                }
                var telemetryDataList = new List<CommodityDataCommonFormat>(mice.Count);

                foreach (MouseDataEx mouse in mice)
                {
                    // Each entry pairs new result metadata with the device info, its item id and
                    // the testable flag, under the BusinessClient_Platform commodity type.
                    var mouseTelemetryData = CommodityDataCommonFormat.GetCommonType(
                        new MouseDiagnosticResult().Metadata,
                        mouse.Info,
                        mouse.ItemId,
                        mouse.IsTestable, CommodityType.BusinessClient_Platform);
                    telemetryDataList.Add(mouseTelemetryData);
                }
                return telemetryDataList;
            }
            catch (Exception ex)
            {
                _log.Error(MouseDiagnostic.CollectErrorMessage).Debug(ex, nameof(CollectData));
                return new();
            }
        }
       
        private List<MouseDataEx>? GetAllMouseData()
        {
            List<DeviceInformation> mouseDevices = new();
            // The call fills the passed list, so a list that is still empty afterwards means no
            // mouse devices were found.
            DeviceEnumeration.GetAllDevInfoForClassGuid(MouseGUID, mouseDevices);
            if (mouseDevices == null || mouseDevices.Count == 0)
            {
                return null;
            }

            List<MouseDataEx> mouseList = new List<MouseDataEx>(mouseDevices.Count);
            foreach (DeviceInformation device in mouseDevices)
            {
                MouseDataEx mouse = CreateMouseDataEx(device);

                if (mouse == null)
                {
                    _log.Error(MouseDiagnostic.CollectErrorMessage).Debug("GetAllMouseData: Fail to get this product " + device.DeviceId + " info, skip to next.");
                    continue;
                }
                mouseList.Add(mouse);
            }

            return mouseList;
        }
       

        private MouseDataEx? CreateMouseDataEx(DeviceInformation mouseInfo)
        {
            try
            {
                // Devices whose ContainerIdGuid equals this value are marked not testable; any
                // other container id makes IsTestable true.
                var defaultContainerGuid = new Guid("00000000-0000-0000-ffff-ffffffffffff");
                // Get the driver file name
                var driverName = string.IsNullOrEmpty(mouseInfo.Service) ? null : WmiQueryHelper.QuerySystemDriverProperty(mouseInfo.Service);
                // ItemId puts "Mouse_" before the device id, so device id X gives "Mouse_X".
                // DriverName is null when the device has no service name. DriverDate is relabelled
                // as UTC without conversion before it becomes a protobuf Timestamp.
                return new MouseDataEx()
                {
                    ItemId = "Mouse_" + mouseInfo.DeviceId,
                    CollectionTime = DateTimeOffset.UtcNow,
                    IsTestable = mouseInfo.ContainerIdGuid != defaultContainerGuid,
                    Info = new MouseDeviceInfo()
                    {
                        Name = mouseInfo.Name,
                        IsPresent = mouseInfo.IsPresent,
                        DeviceID = mouseInfo.DeviceId,
                        Description = "Mouse",
                        Enumerator = mouseInfo.Enumerator,
                        Manufacturer = mouseInfo.Manufacturer,
                        PDO = mouseInfo.PDO,
                        Service = mouseInfo.Service,
                        PnPClass = mouseInfo.PnPClass,
                        DriverName = driverName,
                        DriverVersion = mouseInfo.DriverVersion,
                        DriverDateTimeStamp = Timestamp.FromDateTime(DateTime.SpecifyKind(mouseInfo.DriverDate, DateTimeKind.Utc)),
                        DriverProvider = mouseInfo.DriverProvider!,
                        Capability = { "Mouse" },
                        HardwareIds = { mouseInfo.HardwareIds },
                    }
                };
            }
            catch (Exception ex)
            {
                // Any exception, including one from the WMI query, is logged with its full text
                // and becomes null, which GetAllMouseData treats as a device to skip.
                _log.Error(MouseDiagnostic.CollectErrorMessage).Debug($"{nameof(CreateMouseDataEx)}: An exception occurred while creating {nameof(MouseDataEx)} : {ex}");
                return null;
            }
        }

    }
}
