/*
 * Drives the mouse plug-in through the same entry points the agent uses, against the sample device
 * file. xunit builds a fresh instance for each test, so the constructor points TECHHUB_DEVICES
 * back at the sample file even after a test has pointed it at a temporary copy. RunAsync finds the
 * diagnostic method by reflection and awaits what it returns. ProgressLog keeps every report for
 * later checks. UiEngineServer gets its verdicts from a StringReader or from BlankLines, and
 * StartChild spawns processes whose environment the remote-session check reads.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.TelemetryData;
using UIEngine;
using Xunit;

namespace Torritix.TechHub.Plugins.Tests
{
    /// <summary>
    /// The plug-in's jobs as the agent calls them, on the sample device file. The tests share the
    /// TECHHUB_DEVICES variable, so they stay in this one class, which xunit runs one test at a time.
    /// </summary>
    public class MouseDiagnosticTests
    {
        private static readonly string SampleDevices = Path.Combine(AppContext.BaseDirectory, "devices.json");
        private const string FirstMouse = @"HID\VID_046D&PID_C077\7&2A1F5B3&0&0000";
        private const string SecondMouse = @"HID\VID_045E&PID_0823&MI_00\8&1C0D7E2&0&0000";
        private const string AbsentMouse = @"HID\VID_1BCF&PID_0005\6&3F0A1B9&0&0000";
        private const string ProblemMouse = @"ACPI\PNP0F13\4&2B6C1E0&0";
        private const string Touchpad = @"HID\ELAN0662&COL01\5&1E9A0C4&0&0000";

        /// <summary>
        /// The tests hand the plug-in no agent.
        /// </summary>
        private readonly MouseDiagnostic _plugin = new(null!);

        public MouseDiagnosticTests()
        {
            Environment.SetEnvironmentVariable("TECHHUB_DEVICES", SampleDevices);
        }

        [Fact]
        public void GetItemIds_ListsTheMouseClassDevicesOnly()
        {
            // The five mouse-class devices, in file order. The absent device and the device with a
            // problem code are still listed.
            Assert.Equal(new[] { FirstMouse, SecondMouse, AbsentMouse, ProblemMouse, Touchpad },
                _plugin.GetItemIds(_plugin.DiagnosticId));
        }

        [Fact]
        public void CollectData_GivesARecordForEachMouseClassDevice()
        {
            var records = _plugin.CollectData(CancellationToken.None);

            Assert.Equal(new[] { FirstMouse, SecondMouse, AbsentMouse, ProblemMouse, Touchpad }.Select(id => "Mouse_" + id),
                records.Select(record => record.ItemId));
            // The touchpad is the one record expected to be not testable.
            Assert.Equal(new[] { true, true, true, true, false }, records.Select(record => record.IsTestable));
            var problemMouse = (MouseDeviceInfo)records[3].Info;
            Assert.Equal(@"C:\Windows\system32\drivers\i8042prt.sys", problemMouse.DriverName);
            Assert.Equal(new[] { @"ACPI\PNP0F13", "*PNP0F13" }, problemMouse.HardwareIds);
        }

        [Fact]
        public void CollectData_LeavesOutADeviceWithoutHardwareIdsAndStopsWhenCancelled()
        {
            var devices = JsonNode.Parse(File.ReadAllText(SampleDevices))!;
            // Drops the first device's HardwareIds, so its record is expected to be missing from
            // what CollectData returns.
            devices["Devices"]![0]!.AsObject().Remove("HardwareIds");
            var path = Path.GetTempFileName();
            File.WriteAllText(path, devices.ToJsonString());
            Environment.SetEnvironmentVariable("TECHHUB_DEVICES", path);

            Assert.Equal(new[] { SecondMouse, AbsentMouse, ProblemMouse, Touchpad }.Select(id => "Mouse_" + id),
                _plugin.CollectData(CancellationToken.None).Select(record => record.ItemId));
            // A token that is already cancelled is expected to give an empty list, not an
            // exception.
            Assert.Empty(_plugin.CollectData(new CancellationToken(true)));
            File.Delete(path);
        }

        [Fact]
        public void IsCommodityDiagnosticsSupported_RefusesARemoteSession()
        {
            // Only the presence of SSH_CONNECTION= in the child's environment counts, not its
            // value.
            Assert.False(_plugin.IsCommodityDiagnosticsSupported(StartChild(sshConnection: "127.0.0.1 50000 127.0.0.1 22")));
            Assert.True(_plugin.IsCommodityDiagnosticsSupported(StartChild(sshConnection: null)));
        }

        [Fact]
        public async Task RunMouseDiag_TestsThePresentDevicesAndReportsTheOthers()
        {
            var progress = new ProgressLog();
            var arguments = new MouseDiagnosticArguments()
            {
                UiEngineInterfaceProxy = new UiEngineServer(new StringReader("pass\n\nfail\n"), TextWriter.Null)
            };

            // Trace: FirstMouse reads "pass". AbsentMouse and the unknown id "missing" get
            // NoDevice, and ProblemMouse gets DriverError. SecondMouse reads a blank line, which
            // counts as no verdict yet, then "fail". So only the two present, problem-free devices
            // produce results.
            var results = await RunAsync(new() { FirstMouse, AbsentMouse, "missing", ProblemMouse, SecondMouse },
                arguments, progress, CancellationToken.None);

            Assert.Equal(new[] { (FirstMouse, true), (SecondMouse, false) },
                results.Select(result => (result.ItemId, result.Item.OverallResult.Result)));
            var completed = progress.Updates.Where(update => update.IsDiagnosticCompleted).ToList();
            // Completed updates come in the order of the item ids, one for each id, including ids
            // that got no result.
            Assert.Equal(new[] { ResultType.Pass, ResultType.NoDevice, ResultType.NoDevice, ResultType.DriverError, ResultType.Fail },
                completed.Select(update => update.Result));
            Assert.Equal(100, progress.Updates.Last().OverallProgress);
        }

        [Fact]
        public async Task RunMouseDiag_EndsAsOtherWithoutUiAndCancelsWithTheToken()
        {
            // With no UI proxy, the verdict maps to Other, so the result key is
            // GetMappedResultKey(ResultType.Other).
            var results = await RunAsync(new() { FirstMouse }, new MouseDiagnosticArguments(), null, CancellationToken.None);
            Assert.Equal("idiag.result.other", Assert.Single(results).Item.OverallResult.ResultString);

            // ThrowsAny also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                RunAsync(new() { FirstMouse }, new MouseDiagnosticArguments(), null, new CancellationToken(true)));

            // A UI that keeps answering blank is polled with a pause and let go when the token is cancelled.
            var blankLines = new BlankLines();
            // WaitAsync fails the test after ten seconds instead of hanging if the run ignores the
            // cancelled token.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            var waited = await RunAsync(new() { FirstMouse },
                new MouseDiagnosticArguments() { UiEngineInterfaceProxy = new UiEngineServer(blankLines, TextWriter.Null) },
                null, cancellation.Token).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("idiag.result.other", Assert.Single(waited).Item.OverallResult.ResultString);
            // At least one read shows the UI was polled. At most ten reads in 300 ms rules out a
            // loop that polls without waiting.
            Assert.InRange(blankLines.Reads, 1, 10);
        }

        /// <summary>
        /// Finds the method marked [DiagnosticMethod] and calls it, as the agent does.
        /// </summary>
        private Task<List<DiagnosticsDatatypeItem<MouseDiagnosticResult>>> RunAsync(List<string> itemIds,
            MouseDiagnosticArguments arguments, IProgress<ProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            // Only non-public instance methods are searched. Single throws if no method, or more
            // than one, carries the attribute.
            var method = typeof(MouseDiagnostic).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(candidate => candidate.IsDefined(typeof(DiagnosticMethodAttribute)));
            return (Task<List<DiagnosticsDatatypeItem<MouseDiagnosticResult>>>)method.Invoke(_plugin,
                new object?[] { itemIds, arguments, progress, cancellationToken })!;
        }

        /// <summary>
        /// Starts a child that lives a short while, with SSH_CONNECTION set to the value given or removed.
        /// </summary>
        private static int StartChild(string? sshConnection)
        {
            // sleep keeps the child alive long enough for its /proc environ file to be read. A
            // child that has exited would make the check report false.
            var start = new ProcessStartInfo("sleep", "5");
            // A null value leaves the variable out of the child's environment.
            start.Environment["SSH_CONNECTION"] = sshConnection;
            return Process.Start(start)!.Id;
        }

        private class ProgressLog : IProgress<ProgressUpdate>
        {
            public List<ProgressUpdate> Updates { get; } = new();

            public void Report(ProgressUpdate update) => Updates.Add(update);
        }

        private class BlankLines : TextReader
        {
            public int Reads { get; private set; }

            /// <summary>
            /// Always returns an empty line and never null, so GetTestStatus never reaches "closed"
            /// and only cancellation ends the wait.
            /// </summary>
            public override string ReadLine()
            {
                Reads++;
                return string.Empty;
            }
        }
    }
}
