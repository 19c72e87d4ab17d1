// Stand-in for the agent's client framework library (plugin base, annotations, logging, agent interfaces).
namespace Torritix.Client.Framework.Common.Annotations
{
    using System;

    public enum ViewFilter { User }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PolicyAttribute(string id) : Attribute
    {
        public string Id { get; } = id;
        public ViewFilter Filter { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PolicyPropertyAttribute(string id) : Attribute
    {
        public string Id { get; } = id;
        public ViewFilter Filter { get; set; }
    }
}

namespace Torritix.Client.Framework.Common
{
    using System;
    using Torritix.Client.Framework.Interfaces;

    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Fatal(string message);
        void Trace(string message);
        void Trace(Exception exception, string message);
    }

    public class AgentPluginInfo
    {
        public Guid PluginGuid { get; set; }
        public string PluginName { get; set; }
        public string PluginDescription { get; set; }
        public string PluginVersion { get; set; }
    }

    public class StartupCompletedEventArgs : EventArgs
    {
        public object RestAdapter { get; set; }
    }

    public abstract class BaseAgentPlugin(IAgent agent, string logId)
    {
        protected ILog Log { get; } = agent.CreateLogger(logId, typeof(BaseAgentPlugin));

        public abstract AgentPluginInfo GetAgentPluginInfo();

        protected abstract void OnPluginStarting();

        protected abstract void OnPluginStopping();

        public void StartPlugin() => OnPluginStarting();

        public void StopPlugin() => OnPluginStopping();
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;

    public interface IAgent
    {
        string AgentDataDirectory { get; }
        ILog CreateLogger(string logId, Type type);
        object FindPluginById(string id);
    }

    public interface IReceivesPolicy
    {
        Task ApplyNewPolicy(object newPolicy, bool forceApply, CancellationToken cancellationToken);
        bool ValidatePolicySchema(object newPolicy);
    }

    public interface IAwaitStartup
    {
        void OnStartupComplete(object sender, StartupCompletedEventArgs e);
    }

    public interface INotifyInstallKeyChange
    {
        bool ReinitializeDatabase();
    }
}
