namespace Torritix.Remediation.Agent.Plugin.Rules
{
    /// <summary>
    /// Defines default values for plugin policy.
    /// </summary>
    public static class RulesPolicyDefaults
    {
        /// <summary>
        /// The minimum allowable download interval = 10 minutes
        /// </summary>
        public const uint DownloadIntervalMin = 10 * 60;

        /// <summary>
        /// The default value for rules download interval = 24 hours
        /// </summary>
        public const uint DownloadIntervalDefault = 24 * 60 * 60;

        /// <summary>
        /// The maximum allowable download interval = 30 days
        /// </summary>
        public const uint DownloadIntervalMax = 30 * 24 * 60 * 60;
    }
}
