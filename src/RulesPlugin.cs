namespace Torritix.Remediation.Agent.Plugin.Rules
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Diagnostics.Contracts;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common;
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.Remediation.Agent.Common;
    using Torritix.Remediation.Agent.Common.Interfaces;
    using Torritix.Remediation.Agent.Common.DataModels;
    using Torritix.Remediation.Agent.Common.RestProvider;
    using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
    using Torritix.Remediation.Agent.Common.MicrosoftWrappers;
    using Torritix.Remediation.Agent.Common.Utilities;
    using Torritix.Remediation.SQLiteWrapper.Implementations;
    using Torritix.Remediation.SQLiteWrapper.Interfaces;
    using Newtonsoft.Json;
    using SQLite;
    using NJsonSchema;
    using RestSharp;
    using Torritix.Remediation.Agent.Plugin.Rules.RestDataModel;

    /// <summary>
    /// Defines an agent plugin that handles the download, cache and distribution of rules to plugins
    /// that contain problem identification logic.
    /// </summary>
    [Plugin("{96DF2605-E637-4478-9ABD-649C30D4447C}", "Rules Plugin", Version = "1.0")]
    [PluginRequires(Id = "{9AB786EE-04FD-40C6-8E78-BC28F9D2F0E1}")] // RemediationPolicyPlugin
    public sealed class RulesPlugin : BaseAgentPlugin, IReceivesPolicy, IAwaitStartup, INotifyInstallKeyChange
    {
        /// <summary>
        /// Friendly name for this plugin.
        /// </summary>
        private const string PluginName = "Rules Plugin";

        /// <summary>
        /// Version number of this plugin
        /// </summary>
        private const string PluginVersion = "1.0";

        /// <summary>
        /// String to be prefixed in log messages for this optional plugin.
        /// </summary>
        public const string PluginLogId = "RULES";

        /// <summary>
        /// Directory where rules are stored.
        /// </summary>
        private const string PluginDataStoreName = "Rules";

        /// <summary>
        /// The policy pertaining to this plugin.
        /// </summary>
        private Torritix.Remediation.Agent.Common.DataModels.PluginPolicy _pluginPolicy;

        /// <summary>
        /// Derived object from '_pluginPolicy'
        /// </summary>
        private RulesPolicy _rulesPolicy;

        /// <summary>
        /// The instance of backup and recovery to take backup of database
        /// </summary>
        private IBackupAndRecovery _backupAndRecovery;

        /// <summary>
        /// Instance of Timer Factory
        /// </summary>
        private readonly ISystemThreadingTimerFactory TimerFactory;

        /// <summary>
        /// Rules Download Work Unit Generator
        /// </summary>
        private readonly ISystemThreadingTimer RulesDownloadWorkUnitGenerator;

        /// <summary>
        /// Rules Download Work Unit Processor
        /// </summary>
        private readonly IWorkUnitProcessor RulesDownloadProcessor;

        /// <summary>
        /// Instance of REST adapter
        /// </summary>
        private IRemediationRestAdapter _restAdapter;

        /// <summary>
        /// The list of remediation rules received.
        /// </summary>
        private List<RemediationRule> _rules;

        /// <summary>
        /// The list of remediation rules with rule type as PowerShell.
        /// </summary>
        private List<RemediationRule> _powerShellRules;

        /// <summary>
        /// The list of remediation rules with rule type as Telemetry.
        /// </summary>
        private List<RemediationRule> _telemetryRules;

        /// <summary>
        /// Instance of agent interface.
        /// </summary>
        private readonly IAgent _agent;

        /// <summary>
        /// Instance of logging interface.
        /// </summary>
        private readonly ILog _log;

        /// <summary>
        /// The object that holds structures that allow cancellation of multiple threads of activity for this plugin.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;

        /// <summary>
        /// Instance of JSON schema validation object.
        /// </summary>
        private readonly IJSONSchemaValidator _policySchemaValidator;

        /// <summary>
        /// The DBMgr Factory object.
        /// </summary>
        private ISQLiteDbMgrFactory _dbMgrFactory;

        /// <summary>
        /// The DBMgr Object containing the Rules Cache.
        /// </summary>
        private ISQLiteDbMgr _rulesCacheDbMgr;

        /// <summary>
        /// The object that holds structures that allow I/O wrap for system directory.
        /// </summary>
        private readonly IDirectoryWrapper DirectoryWrapper;

        /// <summary>
        /// The instance of response validator object.
        /// </summary>
        private readonly IJSONSchemaValidator _rulesResponseValidator;

        /// <summary>
        /// The rules cache db folder location.
        /// </summary>
        private readonly string RulesCacheDbFolder;

        /// <summary>
        /// Information about this plugin.
        /// </summary>
        private static readonly AgentPluginInfo AgentPluginInfo =
            new AgentPluginInfo
            {
                PluginGuid = new Guid("{96DF2605-E637-4478-9ABD-649C30D4447C}"),
                PluginName = PluginName,
                PluginDescription = Resources.RulesPluginDescription,
                PluginVersion = PluginVersion
            };

        /// <summary>
        /// Initializes a new instance of the <see cref="RulesPlugin" /> class.
        /// </summary>
        /// <param name="agent">Instance of agent interface</param>
        public RulesPlugin(IAgent agent)
            : this(agent, new SystemThreadingTimerFactory())
        {
        }



        /// <summary>
        /// Object to synchronize calls when performing a deliberate database reinitialization operation.
        /// </summary>
        private readonly object _syncObj = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="RulesPlugin" /> class.
        /// </summary>
        /// <param name="agent">Instance of agent interface</param>
        /// <param name="timerFactory">Instance of system threading timer factory</param>
        public RulesPlugin(IAgent agent, ISystemThreadingTimerFactory timerFactory) : base(agent, PluginLogId) // Each option plugin has it's own unique log id
        {
            try
            {
                _agent = agent;
                _log = _agent.CreateLogger(PluginLogId, _agent.GetType());
                _log.Info("Constructing rules plugin");

                _policySchemaValidator = new JSONSchemaValidator();

                _rules = new List<RemediationRule>();
                // The processor is built with a single worker, so queued downloads are processed
                // one at a time.
                RulesDownloadProcessor = new WorkUnitProcessor(_log, "Rules Download", 1);

                // Setup the timer
                TimerFactory = timerFactory;
                RulesDownloadWorkUnitGenerator = TimerFactory.Create();
                RulesDownloadWorkUnitGenerator.FireHandler += GenerateRulesDownloadWorkUnit;
                // The timer starts parked with an infinite due time and period, so nothing fires
                // until ApplyNewPolicy arms it with an enabled policy.
                RulesDownloadWorkUnitGenerator.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);

                _tokenSource = new CancellationTokenSource();
                _rulesResponseValidator = new JSONSchemaValidator();
                DirectoryWrapper= new DirectoryWrapper();
                _dbMgrFactory = new SQLiteDbMgrFactory();
                RulesCacheDbFolder = Path.Combine(_agent.AgentDataDirectory, PluginDataStoreName);
                // The backup shares the folder and the "rules_cache" base name used when the
                // database is opened, so recovery works on the same file.
                _backupAndRecovery = new BackupAndRecovery(RulesCacheDbFolder, "rules_cache", nameof(RulesPlugin), _log, _dbMgrFactory, timerFactory);
            }
            catch (Exception ex)
            {
                // If the failure happens before _log is assigned, this line throws a
                // NullReferenceException that replaces the original exception.
                _log.Error("RulesPlugin - " + ex.Message);
                _log.Trace(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// This method returns information about the plugin.
        /// </summary>
        /// <returns>Name & Version information about this plugin.</returns>
        public override AgentPluginInfo GetAgentPluginInfo()
        {
            return AgentPluginInfo;
        }

        /// <summary>
        /// Starts up this plugin. Creates the rules database and initializes its backup.
        /// </summary>
        protected override void OnPluginStarting()
        {
            _log.Info("Starting...");

            // The database must exist before the backup is initialized, because the backup works
            // from that file.
            CreateSqliteRulesDb();

            _backupAndRecovery.InitBackup();

            _log.Info("Started.");
        }

        /// <summary>
        /// Shuts down any active operations.
        /// </summary>
        protected override void OnPluginStopping()
        {
            _log.Info("Stopping...");
            if (_tokenSource != null)
            {
                // Cancelling first lets in-flight downloads and policy applications see the
                // request before the timer and processor are disposed.
                _tokenSource.Cancel();
            }

            // Block the generation of work units and clear any pending for processing
            RulesDownloadWorkUnitGenerator.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
            // The timer is parked before disposal so no new work unit is queued while the
            // processor shuts down.
            RulesDownloadWorkUnitGenerator.Dispose();
            RulesDownloadProcessor.Dispose();

            if (_powerShellRules != null)
            {
                _powerShellRules = null;
            }

            if(_telemetryRules != null) 
            {
                _telemetryRules = null;
            }

            //Close the database connection
            if (_rulesCacheDbMgr != null)
            {
                _rulesCacheDbMgr.CloseDb();
            }

            // The source is disposed only after every user of its token has been stopped;
            // disposing it earlier would make later token access throw.
            _tokenSource?.Dispose();

            _log.Info("Stopped.");
        }
        
        /// <summary>
        /// Creates the rules database.
        /// </summary>
        private void CreateSqliteRulesDb()
        {

            if (!DirectoryWrapper.Exists(RulesCacheDbFolder))
            {
                _log.Trace("CreateSqliteRulesDb - Creating rules database folder...");
                DirectoryWrapper.CreateDirectory(RulesCacheDbFolder);
            }

            //Create Db
            _log.Trace("CreateSqliteRulesDb - Creating rules database...");
          
            _rulesCacheDbMgr = _dbMgrFactory.CreateInstance(RulesCacheDbFolder, "rules_cache");
            // A store that fails the integrity check is closed before recovery, so the recovery
            // can replace the file without an open handle on it.
            if (!_rulesCacheDbMgr.IntegrityCheck())
            {
                _rulesCacheDbMgr.CloseDb();
                _log.Info("CreateSqliteRulesDb - Database file is corrupted starting recovery..");
                if (_backupAndRecovery.RecoverDatabase())
                {
                    _log.Trace($"{nameof(CreateSqliteRulesDb)} - Database file successfully recovered.");
                }
                else
                {
                    _log.Trace($"{nameof(CreateSqliteRulesDb)} - Database recovery failed, deleting existing file and will create new database.");
                    // When recovery fails, the cached rules are discarded and an empty database is
                    // created in place of the corrupt one.
                    File.Delete(Path.Combine(RulesCacheDbFolder, "rules_cache" + ".sqlite"));
                }

                // The database is reopened whether recovery succeeded or the file was deleted, so
                // _rulesCacheDbMgr always refers to a live connection afterwards.
                _rulesCacheDbMgr = _dbMgrFactory.CreateInstance(RulesCacheDbFolder, "rules_cache");
            }

            //Create tables
            _log.Trace("CreateSqliteRulesDb - Creating rules database tables...");
            // This creates the table only if it is missing; an existing table and its rows are
            // kept.
            _rulesCacheDbMgr.CreateTable<RulesDBO>();

            List<SQLiteConnection.ColumnInfo> columnResult = _rulesCacheDbMgr.GetTableInfo(nameof(RulesDBO));
            foreach (SQLiteConnection.ColumnInfo columnInfo in columnResult)
            {
                _log.Trace($"{nameof(CreateSqliteRulesDb)} " 
                    + "Found existing table for Rules, Column Name: " + columnInfo.Name);
            }
        }

        /// <summary>
        /// Reinitialize the database.
        /// </summary>
        /// <returns>Boolean indicating whether the database was reinitialized.</returns>
        public bool ReinitializeDatabase()
        {
            // This returns false before OnPluginStarting has opened the database.
            if(this._rulesCacheDbMgr != null)
            {
                // The lock covers only this bulk delete. Writes from ProcessRulesDownloadResponse
                // do not take it.
                lock (_syncObj)
                {
                    int rowsRemoved = _rulesCacheDbMgr.DeleteAll<RulesDBO>();
                    _log.Trace($"{nameof(ReinitializeDatabase)} Removed {rowsRemoved} items from the Rules Db");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Receives the new policy and triggers the rules download requests.
        /// </summary>
        /// <param name="newPolicy">A PluginPolicy object.</param>
        /// <param name="forceApply">Indicates whether the policy should be applied,
        /// regardless of whether it's newer than the current applied policy.</param>
        /// <param name="cancellationToken">The cancel operation requested from the agent.</param>
        /// <returns></returns>
        public async Task ApplyNewPolicy(object newPolicy, bool forceApply, CancellationToken cancellationToken)
        {
            if (newPolicy == null) return;

            // The linked token cancels when either the plugin stops or the caller gives up.
            using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_tokenSource.Token, cancellationToken))
            {
                _log.Info("ApplyNewPolicy - obtained new policy");

                try
                {
                    linkedTokenSource.Token.ThrowIfCancellationRequested();


                    // Store the policy
                    _pluginPolicy = (Torritix.Remediation.Agent.Common.DataModels.PluginPolicy)newPolicy;

                    // If the policy text is JSON null, this returns null, and the plugin is
                    // treated as disabled below.
                    _rulesPolicy = JsonConvert.DeserializeObject<RulesPolicy>(_pluginPolicy.Policy);

                    // Flush out any pending download requests
                    RulesDownloadProcessor.ClearQueue();

                    // If we disabled the plugin 
                    // Turn off the timer to download rules.
                    if (_rulesPolicy == null || _rulesPolicy.Enabled == false)
                    {
                        RulesDownloadWorkUnitGenerator.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
                        _log.Info("Rules Plugin is DISABLED.");
                    }
                    else
                    {
                        _log.Info($"Rules are downloaded every {_rulesPolicy.DownloadInterval} seconds " +
                                  $"starting at local time {DateTime.Now} ( UTC :: {DateTime.UtcNow} )");

                        // Reset the timer that generates work units to download rules
                        if (!RulesDownloadWorkUnitGenerator.Change(TimeSpan.Zero,
                            TimeSpan.FromSeconds(_rulesPolicy.DownloadInterval)))
                        {
                            _log.Error("ApplyNewPolicy - Failed to change rules download timer!");

                        }

                    }
                }
                catch (OperationCanceledException ex) when (ex.CancellationToken == linkedTokenSource.Token)
                {
                    _log.Info("Canceled operation to apply policy and download rules.");
                }
                catch (Exception ex)
                {
                    _log.Error("An exception occurred while attempting to apply new policies " + ex.Message);
                    _log.Trace($"{ex}");
                }
            }
        }

        /// <summary>
        ///  Validate the new policy schema using the input policy.
        /// </summary>
        /// <param name="newPolicy">The policy object to validate.</param>
        /// <returns>Bool flag to indicate the status of validation</returns>
        public bool ValidatePolicySchema(object newPolicy)
        {
            bool isValidSchema = false;
            try
            {
                // Objects that are not PluginPolicy leave isValidSchema false, so they are
                // rejected with the exception below instead of being skipped.
                if (newPolicy is Torritix.Remediation.Agent.Common.DataModels.PluginPolicy policy)
                {
                    JsonSchema schema;
                    // The schema is chosen by the policy type name and the policy's version, so
                    // each policy version is checked against its own schema.
                    _policySchemaValidator.ReadJsonSchema(typeof(RulesPolicy).Name, policy.Version,
                        out schema);
                    isValidSchema = _policySchemaValidator.ValidateSchema(policy.Policy, schema, _log);

                }
            }
            catch (Exception ex)
            {
                _log.Error("ValidatePolicySchema Error: " + ex.Message);
                _log.Trace(ex.ToString());
                throw;
            }

            if (!isValidSchema)
            {
                _log.Error("Invalid Policy Schema");
                // Failure is reported by throwing, so callers never receive false from this
                // method.
                throw new Exception("Invalid Policy Schema");
            }

            return isValidSchema;
        }

        /// <summary>
        /// Generates a work unit that handles the download of rules.
        /// </summary>
        /// <param name="sender">The work unit producing object</param>
        /// <param name="eventArgs">Information for the producer of the work unit.</param>
        private void GenerateRulesDownloadWorkUnit(object sender, SystemThreadingTimerEventArgs eventArgs)
        {
            // Check if the plugin is disabled
            if ( _rulesPolicy == null || _rulesPolicy.Enabled == false)
            {
                return;
            }

            // _restAdapter is set only in OnStartupComplete. Until startup completes, each timer
            // tick logs an error and downloads nothing.
            if (_restAdapter == null)
            {
                _log.Error($"GenerateRulesDownloadWorkUnit - Unable to download rules, REST adapter is invalid");
                return;
            }

            // Setup a new REST processing work unit
            var rulesDownloadPerformer = new RulesDownloadWorkUnit(
                _log,
                _restAdapter,
                _tokenSource.Token,
                ProcessRulesDownloadResponse);

            // Enqueue the work unit
            RulesDownloadProcessor.AddWorkUnitToQueue(rulesDownloadPerformer);
        }

        /// <summary>
        /// Processes the returned data for a rules download.
        /// </summary>
        /// <param name="response">The response from the server.</param>
        public void ProcessRulesDownloadResponse(IRestResponse response)
        {
            _log.Info("ProcessRulesDownloadResponse - Server indicated a successful rules download");
            
            if (_tokenSource.Token.IsCancellationRequested)
            {
                _log.Warning("ProcessRulesDownloadResponse - Cancellation of processing has been requested. Aborting work unit processing...");
                return;
            }

            // A missing Data object or Rules list is treated as an empty rule set.
            List<RemediationRule> downloadedRules = JsonConvert.DeserializeObject<DownloadRulesResponse>(response.Content)?.Data?.Rules;
            
            if (downloadedRules is null)
            {
                _log.Info("ProcessRulesDownloadResponse - No rules exist for the device ");
                downloadedRules = new List<RemediationRule>();
            }
            else if (ValidateRulesResponse(response.Content)) //Validating response schema if rules present in response
            {
                base.Log.Info("ProcessRulesDownloadResponse - Rules Download response schema is valid.");
            }

            //If the rules download response includes rules, initialize remediation rules object with it before persisting.
            _rules = downloadedRules;

            // Fresh lists are built for each download, so rules missing from the latest response
            // are not carried forward. Rule types other than PowerShell and Telemetry are ignored.
            _powerShellRules = new List<RemediationRule>();
            _telemetryRules = new List<RemediationRule>();
            
            foreach (RemediationRule rule in downloadedRules)
            {
                if (rule.Rule.Type == "PowerShell")
                {
                    _powerShellRules.Add(rule);
                }
                else if (rule.Rule.Type == "Telemetry")
                {
                    _telemetryRules.Add(rule);
                }
            }
          
            string rulesDataManagerJson = JsonConvert.SerializeObject(new RulesDataManager
            {
                LastDownloadedTime = DateTime.UtcNow,
                Policy = _rulesPolicy
            });

            // Rules are pushed before the cache write, so a database failure does not stop the
            // plugins from getting the new rules.
            PushRulesToPlugins();

            _log.Info("ProcessRulesDownloadResponse - Rules pushed to problem identification plugin");

            // The key is fixed, so each download overwrites the single cached row instead of
            // adding a new one.
            RulesDBO rulesDbo = new RulesDBO
            {
                RulesDataManager = rulesDataManagerJson,
                PluginIdentifier = Resources.RulesPolicyDcfIdentifierSuffix
            };

            // Only the download time and policy are stored, not the rules themselves.
            if (_rulesCacheDbMgr.UpdateOrInsert(rulesDbo))
            {
                _log.Trace("ProcessRulesDownloadResponse - Rules policy saved to the database");
            }
            else
            {
                _log.Warning("ProcessRulesDownloadResponse - Unable to update or insert rules policy in the database.");
            }
        }

        /// <summary>
        /// Handle the event that indicates that framework startup has completed.
        /// </summary>
        /// <param name="sender">The object that generated this message.</param>
        /// <param name="e">Additional information about the message.</param>
        public void OnStartupComplete(object sender, StartupCompletedEventArgs e)
        {
            try
            {
                _log.Info("Received startup notification.");
                // A cast failure is logged as fatal, and the adapter stays null, so downloads
                // never start.
                _restAdapter = (IRemediationRestAdapter)e.RestAdapter;


            }
            catch (Exception ex)
            {
                _log.Fatal("OnStartupComplete: Failed to process startup notification: " + ex.Message);
                _log.Trace(ex, null);
            }
        }

        /// <summary>
        /// Identifies the plugin with problem identification logic. 
        /// Candidate plugin methods are then called to receive the data.
        /// </summary>
        public void PushRulesToPlugins()
        {
        
            // This ID is the same one declared in PluginRequires, so that plugin must be loaded
            // for this one to run.
            var psTelemetryPlugin = _agent.FindPluginById("{9AB786EE-04FD-40C6-8E78-BC28F9D2F0E1}");
            var telemetryPlugin = _agent.FindPluginById("{7BBB7D46-EAF5-4D68-AFB6-7D6FBCC5E780}");

            _log.Info($"PushRulesToPlugins - pushing rules to plugins");

            // An empty list is not pushed, so a consumer keeps its previous rules when a download
            // has none of its type.
            if (psTelemetryPlugin != null && _powerShellRules.Count != 0)
            {
                ((IProcessRemediationRules)psTelemetryPlugin).OnNewRulesReceived(_powerShellRules);
            }
            else
            {
                    _log.Info("PushRulesToPlugins - no plugins are active to obtain Powershell rules Or Powershell rules list is empty.");
            }

            if (telemetryPlugin != null && _telemetryRules.Count != 0)
            {
                ((IProcessRemediationRules)telemetryPlugin).OnNewRulesReceived(_telemetryRules);
            }
            else
            {
                    _log.Info("PushRulesToPlugins - no plugins are active to obtain Telemetry rules Or Telemetry rules list is empty.");
            }
        }
        
        /// <summary>
        /// Validate the response against the Schema.
        /// </summary>
        /// <param name="response">Rules download response content</param>
        /// <returns>Validation status</returns>
        private bool ValidateRulesResponse(string response)
        {
            bool isValidSchema = false;
            try
            {
                JsonSchema schema;
                // The response schema has no version, so every response is checked against the
                // same schema.
                _rulesResponseValidator.ReadJsonSchema("RulesDownloadResponse", null, out schema);
                isValidSchema = _rulesResponseValidator.ValidateSchema(response, schema, null);

                if (!isValidSchema)
                {
                    base.Log.Error($"Invalid Rules Download Response Schema");
                    // The thrown exception is caught just below, logged and rethrown to the
                    // caller.
                    throw new Exception($"Invalid Rules Download Response schema");
                }
            }
            catch (Exception ex)
            {
                base.Log.Error("ValidateRulesDownloadResponseSchema Error: " + ex.Message);
                base.Log.Trace(ex.ToString());
                throw;
            }

            return isValidSchema;

        }

    }
}
