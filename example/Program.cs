// Does the agent's part with the stand-ins from stubs/: starts RulesPlugin and hands it policies and install key changes.
using System;
using System.IO;
using System.Threading;
using StubHosts;
using Torritix.Client.Framework.Common;
using Torritix.Remediation.Agent.Common.DataModels;
using Torritix.Remediation.Agent.Common.RestProvider;
using Torritix.Remediation.Agent.Plugin.Rules;

// Runs the rules plugin by hand with the stub agent and a local HTTP service that serves the rules
// file named on the command line. It registers two rules-using plugins under fixed ids, starts the
// plugin, then hands it a REST adapter for the service. After that it reads console lines until an
// empty line or end of input, and then stops the plugin. A line reading "reinit" asks the plugin
// to reinitialise its database, and any other line is read as the path of a policy file.
if (args.Length != 2)
{
    Console.WriteLine("usage: dotnet run --project example -- PORT RULES_FILE");
    return 2;
}

var agent = new StubAgent(Path.Combine(Environment.CurrentDirectory, "agent-data"));
foreach (string id in new[] { "{9AB786EE-04FD-40C6-8E78-BC28F9D2F0E1}", "{7BBB7D46-EAF5-4D68-AFB6-7D6FBCC5E780}" })
{
    agent.RegisterPlugin(id, new RulesUsingPlugin(id));
}

var plugin = new RulesPlugin(agent);
var info = plugin.GetAgentPluginInfo();
Console.WriteLine($"{info.PluginGuid:B} {info.PluginName} {info.PluginVersion}: {info.PluginDescription}");
plugin.StartPlugin();

// The service answers only GET at Resources.DownloadRulesPath, with the file's bytes.
using var service = new StubRemediationService(int.Parse(args[0]), Resources.DownloadRulesPath, args[1]);
plugin.OnStartupComplete(agent, new StartupCompletedEventArgs { RestAdapter = new RemediationRestAdapter(service.Url) });

string line;
while (!string.IsNullOrEmpty(line = Console.ReadLine()))
{
    if (line == "reinit")
    {
        Console.WriteLine($"ReinitializeDatabase: {plugin.ReinitializeDatabase()}");
        continue;
    }

    var policy = new PluginPolicy { Version = "1.0" };
    try
    {
        policy.Policy = File.ReadAllText(line);
        // A file that cannot be read or a policy that fails validation is reported and skipped, so
        // only checked policies reach ApplyNewPolicy.
        plugin.ValidatePolicySchema(policy);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Policy not applied: {ex.Message}");
        continue;
    }

    await plugin.ApplyNewPolicy(policy, true, CancellationToken.None);
}

plugin.StopPlugin();
return 0;
