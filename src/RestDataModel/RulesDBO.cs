namespace Torritix.Remediation.Agent.Plugin.Rules.RestDataModel
{
    using Torritix.Remediation.Agent.Common.DataModels;
    using SQLite;
    /// <summary>
    /// Database object for RulesDownloadResponse
    /// </summary>
    public class RulesDBO
    {
        /// <summary>
        /// Indicates if the policy creator is plugin or default policy
        /// </summary>
        [PrimaryKey]
        public string PluginIdentifier { get; set; }

        /// <summary>
        /// Rule storage string.
        /// </summary>
        public string RulesDataManager { get; set; }
    }
}
