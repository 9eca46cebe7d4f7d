// Stand-in for the native diagnostic wrappers and their helper base class. The mouse wrapper's
// configuration lists the mouse-class devices of the device stand-in.
using System.Reflection;
using Torritix.TechHub.Common.Utilities.WindowsPlatform;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;

namespace Torritix.Common.DiagWrapper.Helper
{
    /// <summary>
    /// A helper over a native diagnostic wrapper.
    /// </summary>
    public interface IDiagWrapperHelper
    {
        List<string> GetValidItemIds();
        void SetCancelFlag(bool cancel);
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    using Torritix.Common.DiagWrapper.Helper;

    /// <summary>
    /// Creates the T wrapper and looks up its configuration method, null when T has none.
    /// </summary>
    public abstract class BaseDiagWrapperHelper<T> : IDiagWrapperHelper where T : new()
    {
        protected readonly T _wrapper = new();
        protected readonly MethodInfo? _getConfiguration = typeof(T).GetMethod("GetConfiguration");

        public abstract List<string> GetValidItemIds();

        /// <summary>
        /// Hands the cancel flag on to the wrapper.
        /// </summary>
        public void SetCancelFlag(bool cancel) => typeof(T).GetField("CancelFlag")?.SetValue(_wrapper, cancel);
    }
}

namespace MouseDiagEvents
{
    /// <summary>
    /// Stand-in for the native mouse diagnostic wrapper.
    /// </summary>
    public class MouseDiagWrapper
    {
        public bool CancelFlag;

        /// <summary>
        /// One line a mouse-class device: its name and device id, comma-separated.
        /// </summary>
        public string GetConfiguration()
        {
            var devices = new List<DeviceEnumeration.DeviceInformation>();
            DeviceEnumeration.GetAllDevInfoForClassGuid(WindowsNativeConstants.GUID_DEVCLASS_MOUSE.ToString(), devices);
            return string.Join("\n", devices.Select(device => $"{device.Name},{device.DeviceId}"));
        }
    }
}
