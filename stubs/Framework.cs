// Stand-in for the agent framework's annotations and agent interface, which can't be had here.
namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Marks a class that the agent loads as a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string? Version { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// Marks the method that the agent calls to run a plug-in's diagnostic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DiagnosticMethodAttribute : Attribute
    {
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent that loads a plug-in and hands itself to the plug-in's constructor.
    /// </summary>
    public interface IAgent
    {
    }
}
