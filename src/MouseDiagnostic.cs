/*
 * Runs the mouse diagnostic for each requested device and collects mouse telemetry through
 * IMouseRetriever. RunMouseDiagAsync gets device states from GetDeviceStatus, reports absent
 * devices and driver-error devices through progress only, and runs RunTestAsync on the rest.
 * RunTestAsync launches the UI named by IdmName through the UI engine proxy held in
 * _uiEngineInterfaceProxy, polls that proxy until it returns a non-empty status, and maps the
 * status to a result and a final progress report. The wrapper helper is created lazily on first
 * use, and a cancelled token sets the helper's cancel flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Common.Utilities.WindowsPlatform;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;
using Google.Protobuf.WellKnownTypes;
using UIEngine;
using Utilities;
using Metadata = Torritix.TechHub.Metadata;
using DiagnosticResult = Torritix.TechHub.DiagnosticResults.DiagnosticResult;

namespace Torritix.TechHub.Plugins
{
    [Plugin("{e87cb2d2-d115-4a60-a09f-37b0f6a1b11a}", "Mouse Diagnostics Plugin", Version = "1.0.0.0",
        Description = "Run the mouse diagnostic test")]
    public class MouseDiagnostic : BaseDiagnosticPlugin
    {
        private const string Id = "{e87cb2d2-d115-4a60-a09f-37b0f6a1b11a}";
        private const string Name = "Mouse Diagnostics Plugin";
        private const string LogId = "MouseDi";
        private const string Version = "1.0.0.0";
        private const string Description = "Run the mouse diagnostic test";
        /// <summary>
        /// Created on first access through MouseWrapper and shared by GetItemIds and the
        /// cancellation callback in RunTestAsync.
        /// </summary>
        private IDiagWrapperHelper? _mouseWrapper;
        /// <summary>
        /// RunMouseDiagAsync sets this from the arguments before any device is tested; RunTestAsync
        /// reads it and skips the UI step when it is null.
        /// </summary>
        private uiEngineServerInterfaces? _uiEngineInterfaceProxy;
        private IMouseRetriever _retriever;

        internal const string CollectErrorMessage = "Failure executing the Mouse Telemetry Data Collection.";
        internal const string IdmName = "MouseIDM";
        internal const string ErrorMessage = "Failure during the Mouse diagnostic";
        /// <summary>
        /// Pause between status polls in RunTestAsync, in milliseconds.
        /// </summary>
        private const int StatusPollIntervalMs = 100;


        public MouseDiagnostic(IAgent agent)
            : base(LogId, Metadata.MouseDiagnosticInfo.Guid)
        {
            _retriever = new MouseRetriever(_log);
            _log.Verbose($"Constructed {nameof(MouseDiagnostic)}");
        }

        /// <summary>
        /// LazyInitializer stores a helper in _mouseWrapper on first access and returns that same
        /// stored instance afterwards.
        /// </summary>
        private IDiagWrapperHelper MouseWrapper => LazyInitializer.EnsureInitialized(ref _mouseWrapper, () =>
            new MouseDiagWrapperHelper());

        public override List<string> GetItemIds(Guid diagnosticId)
        {
            return MouseWrapper.GetValidItemIds();
        }

        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            return _retriever.CollectData(cancellationToken);
        }

        /// <summary>
        /// Returns false when RDPHelper reports the given process as running in a remote session,
        /// and true otherwise.
        /// </summary>
        public override bool IsCommodityDiagnosticsSupported(int ProcessID)
        {
            if (RDPHelper.IsRemoteSession(ProcessID))
            {
                _log.Verbose("Cannot run Mouse test in Remote session");
                return false;
            }
            return true;
        }
        
        private string GetTestName()
        {
            return "Mouse - Functional Tests";
        }
        private string GetTestKey()
        {
            return "idiag.mouse.test";
        }

        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<MouseDiagnosticResult>>> RunMouseDiagAsync(List<string> itemIDs,
           MouseDiagnosticArguments arguments,
            IProgress<ProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            var mouseDataGuid = new MouseDiagnosticResult().Metadata.GetDatatypeGuid();

            // GetDeviceStatus gets the requested ids, the progress sink and the mouse device
            // class; if it yields nothing, an empty list is returned before the UI proxy is
            // stored.
            var mouseDevices = GetDeviceStatus(mouseDataGuid, itemIDs, progress,
                GetTestName(), GetTestKey(), arguments.AppProcessId, WindowsNativeConstants.GUID_DEVCLASS_MOUSE);
            
            if (!mouseDevices.Any())
            {
                return new List<DiagnosticsDatatypeItem<MouseDiagnosticResult>>();
            }
            // The index is 1-based, so the last device gives 100 percent progress.
            var deviceIndex = 1;
            var totalDeviceCount = mouseDevices.Count();

            _uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;
            var results = new List<DiagnosticsDatatypeItem<MouseDiagnosticResult>>();
            foreach (var device in mouseDevices)
            {
                // Integer progress for skipped devices: with three devices, the second gives 2 *
                // 100 / 3 = 66.
                var overallProgress = deviceIndex * 100 / totalDeviceCount;

                // Absent devices and devices with a problem code get only a progress update and
                // add no entry to results.
                if (!device.isPresent)
                {
                    SendNoDeviceProgressUpdate(progress, GetTestName(), GetTestKey(), device.deviceID, overallProgress);
                }
                else if (device.hasProblemCode)
                {
                    SendDeviceDriverErrorProgressUpdate(progress, GetTestName(), GetTestKey(), overallProgress, device.deviceID);
                }
                else
                {
                    // Devices are tested one after another, each awaited before the next starts,
                    // and the entry is stamped with the UTC time after its test has finished.
                    results.Add(new DiagnosticsDatatypeItem<MouseDiagnosticResult>(await RunTestAsync(arguments.GetDiagnosticType(),
                        device.deviceID, progress, deviceIndex, totalDeviceCount, cancellationToken), device.deviceID,  DateTimeOffset.UtcNow));
                }
                deviceIndex++;
            }
            return results;
        }
        
        
        private async Task<MouseDiagnosticResult> RunTestAsync(MouseDiagnosticType diagnosticType, string itemId,
            IProgress<ProgressUpdate>? progress, int deviceIndex, int totalDeviceCount,
            CancellationToken cancellationToken)
        {
            // A single-iteration result whose Result and ResultString are overwritten from
            // EvaluateOverallResult on both the success path and the exception path.
            var result = new MouseDiagnosticResult()
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult()
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = string.Empty
                }
            };

            // The in-progress report for this device, with status code D2001; the same object is
            // updated and reported again in finally.
            var progressData = new ProgressUpdate()
            {
                OverallProgress = 0,
                Progress = 0,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                TestName = GetTestName(),
                TestKey = GetTestKey(),
                Result = ResultType.Inprogress,
                ResultKey = GetMappedResultKey(ResultType.Inprogress),
                DeviceId = itemId,
                StatusCode = "D2001",
                REKey = "Mouse_D2001"
            };
            // The test runs on the thread pool; if the token is already cancelled before the work
            // starts, Task.Run returns a cancelled task instead of a result.
            return await Task.Run(async() =>
            {
                // While the test runs, cancelling the token sets the helper's cancel flag;
                // disposing the registration when the lambda ends removes that callback.
                using var cancelRegistration = cancellationToken.Register(() => MouseWrapper.SetCancelFlag(true));

                try
                {
                    // Clone sends a copy, so later edits to progressData do not change the update
                    // already reported.
                    progress?.Report(progressData.Clone());
                    _log.Debug($"{nameof(MouseDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                    string diagResult = string.Empty;
                    if (_uiEngineInterfaceProxy is not null)
                    {
                        // Launches the UI registered under IdmName before the status is polled.
                        await _uiEngineInterfaceProxy.InvokeUI(IdmName, 0, "0", null, cancellationToken);
                        // Polls until the UI service returns a non-empty status, pausing after each
                        // empty one; cancelling the token ends the pause with an exception.
                        while (diagResult == string.Empty)
                        {
                            diagResult = await _uiEngineInterfaceProxy.GetTestStatus();
                            if (diagResult == string.Empty)
                            {
                                await Task.Delay(StatusPollIntervalMs, cancellationToken);
                            }
                        }
                        await _uiEngineInterfaceProxy.GetTestErrorCodes();
                    }
                    // Without a proxy, diagResult stays empty and is still mapped through
                    // GetMappedResultType; subtracting the timestamps gives a protobuf Duration
                    // measured from the first report.
                    progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                    progressData.Progress = 100;
                    progressData.Result = GetMappedResultType(diagResult);
                    // The mapped result key is the only entry passed to EvaluateOverallResult,
                    // which sets both ResultString and Result.
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new()
                    {
                        progressData.ResultKey
                    });
                }
                catch (Exception e)
                {
                    // Any exception, including cancellation thrown by InvokeUI or the poll pause, is
                    // recorded as ResultType.Other instead of being rethrown.
                    progressData.Result = ResultType.Other;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new()
                    {
                        progressData.ResultKey
                    });
                    // Only the exception message is logged, at debug level, chained after the
                    // error entry.
                    _log.Error(ErrorMessage).Debug($"The Mouse diagnostic failed: {e.Message}");
                }
                finally
                {
                    // Floating-point progress truncated to int: device 2 of 3 gives 66.66 and
                    // becomes 66, while device 3 of 3 gives 100.
                    progressData.OverallProgress = (int)((double)deviceIndex / totalDeviceCount * 100);
                    progressData.IsDiagnosticCompleted = true;
                    if (deviceIndex == totalDeviceCount)
                    {
                        //Just to mitigate the overall progress incorrect value issue
                        if (progressData.OverallProgress != 100)
                        {
                            progressData.OverallProgress = 100;
                        }
                    }
                    // This second report, marked completed, is sent whether the test succeeded or
                    // threw.
                    progress?.Report(progressData.Clone());
                    _log.Info($"{nameof(MouseDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                }
                // The result is returned after a failure too, so a failed test still adds an entry
                // for its device.
                return result;
            }, cancellationToken );
        }
    }
}
