using System;
using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Plugins;

    /// <summary>
    /// Class : MouseDataEx
    /// Used as a container for the Mouse Device Information.
    /// </summary>
    public class MouseDataEx
    {
        /// <summary>
        /// ItemId (string)
        /// </summary>
        public string ItemId { get; init; }
        /// <summary>
        /// CollectionTime (DateTimeOffset)
        /// </summary>
        public DateTimeOffset CollectionTime { get; init; }
        /// <summary>
        /// IsTestable (bool)
        /// </summary>
        public bool IsTestable { get; init; }
        /// <summary>
        /// Info (MouseDeviceInfo)
        /// </summary>
        public MouseDeviceInfo Info { get; init; }
    }
