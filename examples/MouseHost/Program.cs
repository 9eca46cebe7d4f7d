// Does the agent's part and no more: loads the mouse plug-in as the agent does and calls each job in
// turn, printing what comes back. The devices come from the file that TECHHUB_DEVICES names.
using System.Reflection;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.TelemetryData;
using UIEngine;

var plugin = new MouseDiagnostic(new HostAgent());
var plugInfo = typeof(MouseDiagnostic).GetCustomAttribute<PluginAttribute>()!;
Console.WriteLine($"{plugInfo.Name} {plugInfo.Version}");

var processId = Environment.ProcessId;
var supported = plugin.IsCommodityDiagnosticsSupported(processId);
Console.WriteLine($"Functional test supported in this session: {(supported ? "yes" : "no")}");

var itemIds = plugin.GetItemIds(plugin.DiagnosticId);
Console.WriteLine($"Mouse item ids: {string.Join(", ", itemIds)}");

foreach (var record in plugin.CollectData(CancellationToken.None))
{
    var mouse = (MouseDeviceInfo)record.Info;
    Console.WriteLine($"Record {record.ItemId}: testable {record.IsTestable}, {mouse.Name}, driver {mouse.DriverName}, " +
        $"hardware ids {string.Join(" ", mouse.HardwareIds)}");
}

if (supported)
{
    var diagnosticMethod = typeof(MouseDiagnostic).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .Single(method => method.IsDefined(typeof(DiagnosticMethodAttribute)));
    var arguments = new MouseDiagnosticArguments()
    {
        AppProcessId = processId,
        UiEngineInterfaceProxy = new UiEngineServer(Console.In, Console.Out)
    };
    var run = (Task<List<DiagnosticsDatatypeItem<MouseDiagnosticResult>>>)diagnosticMethod.Invoke(plugin,
        [itemIds, arguments, new ConsoleProgress(), CancellationToken.None])!;
    foreach (var result in await run)
    {
        Console.WriteLine($"Result {result.ItemId}: {result.Item.OverallResult.ResultString} " +
            $"({(result.Item.OverallResult.Result ? "pass" : "fail")})");
    }
}

/// <summary>
/// The agent that hands itself to the plug-in.
/// </summary>
class HostAgent : IAgent
{
}

/// <summary>
/// Prints each progress report as it comes.
/// </summary>
class ConsoleProgress : IProgress<ProgressUpdate>
{
    public void Report(ProgressUpdate update)
    {
        Console.WriteLine($"Progress {update.DeviceId}: {update.Result}, overall {update.OverallProgress}%");
    }
}
