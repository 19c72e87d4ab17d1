namespace Torritix.Remediation.Agent.Plugin.Rules.Tests
{
    using SQLite;
    using Torritix.Remediation.Agent.Plugin.Rules.RestDataModel;
    using Xunit;

    public class RulesPluginTests
    {
        [Fact]
        public void StartCreatesTheCacheWithItsTable()
        {
            using var host = new PluginHost();
            host.Plugin.StartPlugin();

            using var db = new SQLiteConnection(host.CacheFile);
            Assert.NotEmpty(db.GetTableInfo(nameof(RulesDBO)));
        }
    }
}
