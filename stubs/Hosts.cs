// Plain stand-ins for the hosts around the plugin: the agent, a rules-using plugin and the Remediation Service.
namespace StubHosts
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.Remediation.Agent.Common.DataModels;
    using Torritix.Remediation.Agent.Common.Interfaces;

    public sealed class ConsoleLog(string logId) : ILog
    {
        public void Debug(string message) => Write("DEBUG", message);

        public void Info(string message) => Write("INFO", message);

        public void Warning(string message) => Write("WARNING", message);

        public void Error(string message) => Write("ERROR", message);

        public void Fatal(string message) => Write("FATAL", message);

        public void Trace(string message) => Write("TRACE", message);

        public void Trace(Exception exception, string message) => Write("TRACE", $"{message} {exception}");

        private void Write(string level, string message) => Console.WriteLine($"[{logId}] {level} {message}");
    }

    public sealed class StubAgent(string agentDataDirectory) : IAgent
    {
        private readonly Dictionary<string, object> _plugins = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public string AgentDataDirectory => agentDataDirectory;

        public ILog CreateLogger(string logId, Type type) => new ConsoleLog(logId);

        public object FindPluginById(string id) => _plugins.GetValueOrDefault(id);

        public void RegisterPlugin(string id, object plugin) => _plugins[id] = plugin;
    }

    public sealed class RulesUsingPlugin(string id) : IProcessRemediationRules
    {
        public List<RemediationRule> Received { get; } = new List<RemediationRule>();

        public void OnNewRulesReceived(List<RemediationRule> rules)
        {
            lock (Received)
            {
                Received.AddRange(rules);
            }

            Console.WriteLine($"{id} received {rules.Count} rules: {string.Join(", ", rules.Select(rule => rule.Rule.Type))}");
        }
    }

    public sealed class StubRemediationService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public StubRemediationService(int port, string downloadPath, string rulesFile)
        {
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(() => Serve(downloadPath.TrimStart('/'), rulesFile));
        }

        public string Url { get; }

        public void Dispose() => _listener.Close();

        private async Task Serve(string downloadPath, string rulesFile)
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }

                var request = context.Request;
                bool found = request.HttpMethod == "GET" && request.Url.AbsolutePath.TrimStart('/') == downloadPath;
                Console.WriteLine($"[SERVICE] {request.HttpMethod} {request.Url.AbsolutePath} -> {(found ? 200 : 404)}");
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                {
                    context.Response.ContentType = "application/json";
                    byte[] content = File.ReadAllBytes(rulesFile);
                    await context.Response.OutputStream.WriteAsync(content);
                }

                context.Response.Close();
            }
        }
    }
}
