// Stand-in for the Windows remote-desktop check: here a remote session is a login over SSH.
namespace Utilities
{
    public static class RDPHelper
    {
        /// <summary>
        /// True when the environment of the process holds SSH_CONNECTION; false when it doesn't,
        /// or when there is no such process.
        /// </summary>
        public static bool IsRemoteSession(int processId)
        {
            try
            {
                return File.ReadAllText($"/proc/{processId}/environ").Split('\0')
                    .Any(variable => variable.StartsWith("SSH_CONNECTION="));
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
