// Stand-in for the UI engine, which on the real machine shows the mouse test window: here it asks
// for the verdict on a writer and reads it from a reader.
namespace UIEngine
{
    /// <summary>
    /// The UI engine's service.
    /// </summary>
    public interface uiEngineServerInterfaces
    {
        Task InvokeUI(string idmName, int mode, string parameter, object? data, CancellationToken cancellationToken);
        Task<string> GetTestStatus();
        Task<string[]> GetTestErrorCodes();
    }

    /// <summary>
    /// Asks the user on the writer for each test's verdict and reads it from the reader.
    /// </summary>
    public class UiEngineServer(TextReader reader, TextWriter writer) : uiEngineServerInterfaces
    {
        private readonly TextReader _reader = reader;
        private readonly TextWriter _writer = writer;

        public Task InvokeUI(string idmName, int mode, string parameter, object? data, CancellationToken cancellationToken)
        {
            _writer.WriteLine($"Running {idmName}: move and click the mouse, then type pass or fail");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The next line read, blank for none yet; at the end of the input "closed", as a closed window.
        /// </summary>
        public Task<string> GetTestStatus() => Task.FromResult(_reader.ReadLine()?.Trim() ?? "closed");

        public Task<string[]> GetTestErrorCodes() => Task.FromResult(Array.Empty<string>());
    }
}
