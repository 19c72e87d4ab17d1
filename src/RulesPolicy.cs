namespace Torritix.Remediation.Agent.Plugin.Rules
{
    using System;
    using System.ComponentModel; 
	using System.ComponentModel.DataAnnotations;
    using Torritix.Client.Framework.Common.Annotations;
    using Newtonsoft.Json;

    /// <summary>
    /// Policy settings for the rules plugin.
    /// </summary>
    [Policy("F695D15C-EF93-4039-BA9E-02064D79595F", Filter = ViewFilter.User)]
    public class RulesPolicy
    {
        /// <summary>
        /// Indicates whether the plugin should be enabled or not.
        /// </summary>
        [PolicyProperty("A0CC29A4-DA5E-47FD-AC48-B2B9E4D89925", Filter = ViewFilter.User)]
        [JsonProperty("enabled", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(false)]
        public bool Enabled { get; set; }

        /// <summary>
        /// Download interval policy value
        /// </summary>
        [PolicyProperty("DC54CC0C-A319-4E39-AF1D-D15F8A555062", Filter = ViewFilter.User)]
        [Range(RulesPolicyDefaults.DownloadIntervalMin, RulesPolicyDefaults.DownloadIntervalMax)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(RulesPolicyDefaults.DownloadIntervalDefault)]
        public int DownloadInterval { get; set; }
    }
}
