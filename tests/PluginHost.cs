/*
 * Test fixture that wires RulesPlugin to the stub agent, two registered rules-using plugins and,
 * when asked, a stub HTTP service that serves a rules file from the host's data folder. Tests
 * build a host, call StartPlugin and CompleteStartup as each case needs, then read results from
 * the SQLite cache through CachedRow and from each plugin's Received list. Dispose stops the
 * plugin unless Stop already ran, then closes the service if one was started.
 */
namespace Torritix.Remediation.Agent.Plugin.Rules.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using SQLite;
    using StubHosts;
    using Torritix.Client.Framework.Common;
    using Torritix.Remediation.Agent.Common.DataModels;
    using Torritix.Remediation.Agent.Common.RestProvider;
    using Torritix.Remediation.Agent.Plugin.Rules.RestDataModel;

    /// <summary>
    /// Joins <see cref="RulesPlugin" /> to the stand-in agent, rules-using plugins and Remediation Service
    /// as the agent does, on a data folder of its own.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        public const string PowerShellPluginId = "{9AB786EE-04FD-40C6-8E78-BC28F9D2F0E1}";
        public const string TelemetryPluginId = "{7BBB7D46-EAF5-4D68-AFB6-7D6FBCC5E780}";

        private StubRemediationService _service;
        private bool _stopped;

        public PluginHost(string dataDirectory = null)
        {
            // Passing an existing folder lets a second host reuse the first host's cache file;
            // otherwise each host gets a new temp folder, which Dispose does not delete.
            DataDirectory = dataDirectory ?? Directory.CreateTempSubdirectory("rules-plugin-").FullName;
            Agent = new StubAgent(DataDirectory);
            Agent.RegisterPlugin(PowerShellPluginId, PowerShell);
            Agent.RegisterPlugin(TelemetryPluginId, Telemetry);
            // Four rules: two of type PowerShell, one Telemetry and one Registry.
            File.WriteAllText(RulesFile, RulesJson("PowerShell", "Telemetry", "Registry", "PowerShell"));
            Plugin = new RulesPlugin(Agent);
        }

        public string DataDirectory { get; }

        public string RulesFile => Path.Combine(DataDirectory, "rules.json");

        public string CacheFile => Path.Combine(DataDirectory, "Rules", "rules_cache.sqlite");

        public StubAgent Agent { get; }

        public RulesUsingPlugin PowerShell { get; } = new RulesUsingPlugin(PowerShellPluginId);

        public RulesUsingPlugin Telemetry { get; } = new RulesUsingPlugin(TelemetryPluginId);

        public RulesPlugin Plugin { get; }

        /// <summary>
        /// Example: RulesJson("A", "B") gives
        /// {"data":{"rules":[{"rule":{"type":"A"}},{"rule":{"type":"B"}}]}}; the types are inserted
        /// without escaping.
        /// </summary>
        public static string RulesJson(params string[] types) =>
            "{\"data\":{\"rules\":[" + string.Join(",", Array.ConvertAll(types, type => $"{{\"rule\":{{\"type\":\"{type}\"}}}}")) + "]}}";

        public static PluginPolicy Policy(string json) => new PluginPolicy { Policy = json, Version = "1.0" };

        public void CompleteStartup()
        {
            // Binding to port 0 gets a free port from the OS, which is released again so the stub
            // service can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _service = new StubRemediationService(port, Resources.DownloadRulesPath, RulesFile);
            Plugin.OnStartupComplete(Agent, new StartupCompletedEventArgs { RestAdapter = new RemediationRestAdapter(_service.Url) });
        }

        public RulesDBO CachedRow()
        {
            using var db = new SQLiteConnection(CacheFile);
            // The row's key is Resources.RulesPolicyDcfIdentifierSuffix; Find gives null while no
            // row has been written.
            return db.Find<RulesDBO>(Resources.RulesPolicyDcfIdentifierSuffix);
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            // Polls every 50 ms, and only the sleeps count toward the limit, not the time spent in
            // condition. Example: with 500 the condition is checked at 0, 50 and so on up to 500,
            // eleven checks in all, before false is returned.
            for (int waited = 0; !condition(); waited += 50)
            {
                if (waited >= milliseconds)
                {
                    return false;
                }

                Thread.Sleep(50);
            }

            return true;
        }

        public void Stop()
        {
            // Setting the flag first keeps Dispose from calling StopPlugin a second time.
            _stopped = true;
            Plugin.StopPlugin();
        }

        public void Dispose()
        {
            if (!_stopped)
            {
                Stop();
            }

            _service?.Dispose();
        }
    }
}
