// Stand-in for the SDK's base class of diagnostic plug-ins and the Windows platform constants.
using Torritix.TechHub.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Common.Utilities.WindowsPlatform
{
    public static class WindowsNativeConstants
    {
        /// <summary>
        /// The Windows mouse device class.
        /// </summary>
        public static readonly Guid GUID_DEVCLASS_MOUSE = new("4d36e96f-e325-11ce-bfc1-08002be10318");
    }
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>
    /// What every diagnostic plug-in has: its log, its jobs and the device states and results
    /// that its diagnostic rests on.
    /// </summary>
    public abstract class BaseDiagnosticPlugin
    {
        protected readonly IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new DtpLog(logId);
            DiagnosticId = diagnosticId;
        }

        /// <summary>
        /// The diagnostic whose item ids the agent asks for.
        /// </summary>
        public Guid DiagnosticId { get; }

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        public abstract bool IsCommodityDiagnosticsSupported(int ProcessID);

        /// <summary>
        /// For each item id, in order: its device id, whether a device of the class with that id
        /// is present, and whether it has a problem code.
        /// </summary>
        protected List<(string deviceID, bool isPresent, bool hasProblemCode)> GetDeviceStatus(Guid datatypeGuid,
            List<string> itemIds, IProgress<ProgressUpdate>? progress, string testName, string testKey,
            int appProcessId, Guid classGuid)
        {
            var devices = new List<DeviceEnumeration.DeviceInformation>();
            DeviceEnumeration.GetAllDevInfoForClassGuid(classGuid.ToString(), devices);
            return itemIds.Select(itemId =>
            {
                var device = devices.FirstOrDefault(candidate => candidate.DeviceId == itemId);
                return (itemId, device?.IsPresent == true, device is not null && device.ProblemCode != 0);
            }).ToList();
        }

        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate>? progress, string testName,
            string testKey, string deviceId, int overallProgress)
        {
            SendCompletedProgressUpdate(progress, testName, testKey, deviceId, overallProgress, ResultType.NoDevice);
        }

        protected void SendDeviceDriverErrorProgressUpdate(IProgress<ProgressUpdate>? progress, string testName,
            string testKey, int overallProgress, string deviceId)
        {
            SendCompletedProgressUpdate(progress, testName, testKey, deviceId, overallProgress, ResultType.DriverError);
        }

        /// <summary>
        /// Pass and fail, in any letter case, map to their results; any other status to Other.
        /// </summary>
        protected ResultType GetMappedResultType(string status)
        {
            return status.ToLowerInvariant() switch
            {
                "pass" => ResultType.Pass,
                "fail" => ResultType.Fail,
                _ => ResultType.Other
            };
        }

        protected string GetMappedResultKey(ResultType result) => $"idiag.result.{result.ToString().ToLowerInvariant()}";

        /// <summary>
        /// The pass key and true when every key is the pass key, else the first other key and false.
        /// </summary>
        protected (string resultString, bool result) EvaluateOverallResult(List<string> resultKeys)
        {
            var passKey = GetMappedResultKey(ResultType.Pass);
            var failedKey = resultKeys.FirstOrDefault(key => key != passKey);
            return failedKey is null ? (passKey, true) : (failedKey, false);
        }

        private void SendCompletedProgressUpdate(IProgress<ProgressUpdate>? progress, string testName,
            string testKey, string deviceId, int overallProgress, ResultType result)
        {
            progress?.Report(new ProgressUpdate()
            {
                OverallProgress = overallProgress,
                Progress = 100,
                TestName = testName,
                TestKey = testKey,
                DeviceId = deviceId,
                Result = result,
                ResultKey = GetMappedResultKey(result),
                IsDiagnosticCompleted = true
            });
        }
    }
}
