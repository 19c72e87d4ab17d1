/*
 * Tests of RulesPlugin, each on its own PluginHost and data folder, driving it through the same
 * calls the agent makes. Results are read only from outside: the attribute on the plugin class,
 * the SQLite cache file, the stub plugins' Received lists and, in one test, a REST adapter that
 * holds its request until it is cancelled. Downloads run in the background, so tests that go
 * through ApplyNewPolicy poll with WaitFor instead of checking at once.
 */
namespace Torritix.Remediation.Agent.Plugin.Rules.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading;
    using Newtonsoft.Json;
    using RestSharp;
    using SQLite;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
    using Torritix.Remediation.Agent.Plugin.Rules.RestDataModel;
    using Xunit;

    public class RulesPluginTests
    {
        [Fact]
        public void InfoMatchesThePluginAttribute()
        {
            using var host = new PluginHost();
            // Reading the attribute by reflection keeps the expected values tied to the class
            // itself, not to copied literals.
            var attribute = typeof(RulesPlugin).GetCustomAttribute<PluginAttribute>();
            var info = host.Plugin.GetAgentPluginInfo();

            Assert.Equal(new Guid(attribute.Id), info.PluginGuid);
            Assert.Equal((attribute.Name, attribute.Version), (info.PluginName, info.PluginVersion));
            Assert.Equal(Resources.RulesPluginDescription, info.PluginDescription);
        }

        [Fact]
        public void StartCreatesTheCacheWithItsTable()
        {
            using var host = new PluginHost();
            host.Plugin.StartPlugin();

            using var db = new SQLiteConnection(host.CacheFile);
            Assert.NotEmpty(db.GetTableInfo(nameof(RulesDBO)));
        }

        [Fact]
        public void StartRecoversACorruptCacheFromItsBackupElseStartsAnew()
        {
            using (var first = new PluginHost())
            {
                // Builds a valid cache with one row before the first start, so that start has a
                // sound cache to back up. The file is then overwritten with text, so the second
                // start can find the row only by restoring the backup.
                Directory.CreateDirectory(Path.GetDirectoryName(first.CacheFile));
                using (var db = new SQLiteConnection(first.CacheFile))
                {
                    db.CreateTable<RulesDBO>();
                    db.Insert(new RulesDBO { PluginIdentifier = "kept", RulesDataManager = "{}" });
                }

                first.Plugin.StartPlugin();
                first.Stop();
                File.WriteAllText(first.CacheFile, "not a database");

                using var second = new PluginHost(first.DataDirectory);
                second.Plugin.StartPlugin();
                using var recovered = new SQLiteConnection(first.CacheFile);
                Assert.NotNull(recovered.Find<RulesDBO>("kept"));
            }

            // In a new folder there is no backup, so a corrupt cache is expected to be replaced by
            // an empty one.
            using var host = new PluginHost();
            Directory.CreateDirectory(Path.GetDirectoryName(host.CacheFile));
            File.WriteAllText(host.CacheFile, "not a database");
            host.Plugin.StartPlugin();
            using var fresh = new SQLiteConnection(host.CacheFile);
            Assert.Equal(0, fresh.Table<RulesDBO>().Count());
        }

        [Fact]
        public void PolicyCheckThrowsOnAnInvalidPolicy()
        {
            using var host = new PluginHost();

            // 600 passes and 599 throws, so 600 is expected to be the lowest allowed
            // DownloadInterval; a plain string instead of a PluginPolicy must throw as well.
            Assert.True(host.Plugin.ValidatePolicySchema(PluginHost.Policy("{\"enabled\": true, \"DownloadInterval\": 600}")));
            Assert.ThrowsAny<Exception>(() => host.Plugin.ValidatePolicySchema(PluginHost.Policy("{\"enabled\": true, \"DownloadInterval\": 599}")));
            Assert.ThrowsAny<Exception>(() => host.Plugin.ValidatePolicySchema("{\"enabled\": true}"));
        }

        [Fact]
        public void EnabledPolicyDownloadsOnceStartupIsCompleteAndPushesAndCachesTheRules()
        {
            using var host = new PluginHost();
            host.Plugin.StartPlugin();
            var enabled = PluginHost.Policy("{\"enabled\": true}");

            host.Plugin.ApplyNewPolicy(enabled, true, CancellationToken.None).Wait();
            // Before CompleteStartup supplies a REST adapter, an enabled policy must not lead to a
            // cached row within 500 ms.
            Assert.False(PluginHost.WaitFor(() => host.CachedRow() != null, 500));

            host.CompleteStartup();
            // Once startup is complete, a disabled policy must not download either.
            host.Plugin.ApplyNewPolicy(PluginHost.Policy("{\"enabled\": false}"), true, CancellationToken.None).Wait();
            Assert.False(PluginHost.WaitFor(() => host.CachedRow() != null, 500));

            host.Plugin.ApplyNewPolicy(enabled, true, CancellationToken.None).Wait();
            Assert.True(PluginHost.WaitFor(() => host.CachedRow() != null));
            // Rules are split by type: the PowerShell plugin gets both PowerShell rules in file
            // order, the Telemetry plugin gets the one Telemetry rule, and the Registry rule
            // reaches neither.
            Assert.Equal(new[] { "PowerShell", "PowerShell" }, host.PowerShell.Received.Select(rule => rule.Rule.Type));
            Assert.Equal(new[] { "Telemetry" }, host.Telemetry.Received.Select(rule => rule.Rule.Type));
            var cached = JsonConvert.DeserializeObject<RulesDataManager>(host.CachedRow().RulesDataManager);
            Assert.True(cached.Policy.Enabled);
            // A policy without DownloadInterval is cached with the default interval.
            // LastDownloadedTime, in UTC, must fall within the last minute.
            Assert.Equal((int)RulesPolicyDefaults.DownloadIntervalDefault, cached.Policy.DownloadInterval);
            Assert.InRange(DateTime.UtcNow - cached.LastDownloadedTime, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void ResponseFailingTheSchemaThrowsAndOneWithoutRulesIsCachedButNotPushed()
        {
            using var host = new PluginHost();
            host.Plugin.StartPlugin();

            // A rule type given as a number, not a string, must fail the response check and leave
            // no row behind.
            Assert.ThrowsAny<Exception>(() => host.Plugin.ProcessRulesDownloadResponse(
                new RestResponse { Content = "{\"data\":{\"rules\":[{\"rule\":{\"type\":5}}]}}" }));
            Assert.Null(host.CachedRow());

            // A response with no data and one whose data has no rules must still write the cache
            // row but push no rules.
            host.Plugin.ProcessRulesDownloadResponse(new RestResponse { Content = "{}" });
            host.Plugin.ProcessRulesDownloadResponse(new RestResponse { Content = "{\"data\":{}}" });
            Assert.NotNull(host.CachedRow());
            Assert.Empty(host.PowerShell.Received.Concat(host.Telemetry.Received));
        }

        [Fact]
        public void ReinitializeDatabaseRemovesTheCachedRowOnceStarted()
        {
            using var host = new PluginHost();
            // Before StartPlugin there is no cache to reinitialise, so false is expected.
            Assert.False(host.Plugin.ReinitializeDatabase());

            host.Plugin.StartPlugin();
            // Feeds the host's rules file straight in, with no REST call, to get a cached row.
            host.Plugin.ProcessRulesDownloadResponse(new RestResponse { Content = File.ReadAllText(host.RulesFile) });
            Assert.NotNull(host.CachedRow());
            Assert.True(host.Plugin.ReinitializeDatabase());
            Assert.Null(host.CachedRow());
        }

        [Fact]
        public void StopCancelsADownloadInFlight()
        {
            using var host = new PluginHost();
            var adapter = new HeldRestAdapter();
            host.Plugin.StartPlugin();
            host.Plugin.OnStartupComplete(host.Agent, new StartupCompletedEventArgs { RestAdapter = adapter });
            // Waiting on Called makes sure the download request is in flight before Stop runs.
            host.Plugin.ApplyNewPolicy(PluginHost.Policy("{\"enabled\": true}"), true, CancellationToken.None).Wait();
            Assert.True(adapter.Called.Wait(10000));

            // Stop must cancel the adapter's token. The adapter then returns a rule, and the test
            // checks that the rule is neither pushed to the plugins nor cached.
            host.Stop();

            Assert.Empty(host.PowerShell.Received);
            Assert.Null(host.CachedRow());
        }

        /// <summary>
        /// A REST adapter whose request is answered with rules only once the plugin cancels it.
        /// </summary>
        private sealed class HeldRestAdapter : IRemediationRestAdapter
        {
            public ManualResetEventSlim Called { get; } = new ManualResetEventSlim();

            /// <summary>
            /// Sets Called, then waits on the token the plugin passed in, and only after it is
            /// cancelled returns a successful response with one PowerShell rule.
            /// </summary>
            public IRestResponse Execute(IRestRequest request, CancellationToken token)
            {
                Called.Set();
                token.WaitHandle.WaitOne();
                return new RestResponse { StatusCode = HttpStatusCode.OK, ResponseStatus = ResponseStatus.Completed, Content = PluginHost.RulesJson("PowerShell") };
            }
        }
    }
}
