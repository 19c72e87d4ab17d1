namespace Torritix.Remediation.Agent.Plugin.Rules;

using System;
using Torritix.Remediation.Agent.Common.DataModels;

/// <summary>
/// This object stores the last downloaded time and the policy for the remediation rules 
/// and is serialized to persist in the database table 'RulesDBO'.
/// </summary>
public class RulesDataManager
{
    /// <summary>
    /// Gets or sets the last downloaded time.
    /// </summary>
    public DateTime LastDownloadedTime { get; set; }

    /// <summary>
    /// Gets or sets the policy.
    /// </summary>
    public RulesPolicy Policy { get; set; }
}
