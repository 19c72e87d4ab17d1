// Stand-in for the remediation agent's common library (data models, timers, work units, REST, schemas, backup).
namespace Torritix.Remediation.Agent.Common.DataModels
{
    using System.Collections.Generic;

    public class PluginPolicy
    {
        public string Policy { get; set; }
        public string Version { get; set; }
    }

    public class RuleDefinition
    {
        public string Type { get; set; }
    }

    public class RemediationRule
    {
        public RuleDefinition Rule { get; set; }
    }

    public class DownloadRulesData
    {
        public List<RemediationRule> Rules { get; set; }
    }

    public class DownloadRulesResponse
    {
        public DownloadRulesData Data { get; set; }
    }
}

namespace Torritix.Remediation.Agent.Common.Interfaces
{
    using System;
    using System.Collections.Generic;
    using NJsonSchema;
    using Torritix.Client.Framework.Common;
    using Torritix.Remediation.Agent.Common.DataModels;

    public interface IWorkUnit
    {
        bool PerformProcessing();
    }

    public interface IWorkUnitProcessor : IDisposable
    {
        void AddWorkUnitToQueue(IWorkUnit workUnit);
        void ClearQueue();
    }

    public interface IProcessRemediationRules
    {
        void OnNewRulesReceived(List<RemediationRule> rules);
    }

    public interface IJSONSchemaValidator
    {
        void ReadJsonSchema(string name, string version, out JsonSchema schema);
        bool ValidateSchema(string json, JsonSchema schema, ILog log);
    }

    public interface IBackupAndRecovery
    {
        void InitBackup();
        bool RecoverDatabase();
    }
}

namespace Torritix.Remediation.Agent.Common.MicrosoftWrappers
{
    using System;
    using System.IO;
    using System.Threading;

    public class SystemThreadingTimerEventArgs : EventArgs
    {
    }

    public interface ISystemThreadingTimer : IDisposable
    {
        event EventHandler<SystemThreadingTimerEventArgs> FireHandler;
        bool Change(TimeSpan dueTime, TimeSpan period);
    }

    public interface ISystemThreadingTimerFactory
    {
        ISystemThreadingTimer Create();
    }

    public sealed class SystemThreadingTimerFactory : ISystemThreadingTimerFactory
    {
        public ISystemThreadingTimer Create() => new SystemThreadingTimer();
    }

    public sealed class SystemThreadingTimer : ISystemThreadingTimer
    {
        private readonly Timer _timer;

        public SystemThreadingTimer()
        {
            _timer = new Timer(_ => FireHandler?.Invoke(this, new SystemThreadingTimerEventArgs()), null, Timeout.Infinite, Timeout.Infinite);
        }

        public event EventHandler<SystemThreadingTimerEventArgs> FireHandler;

        public bool Change(TimeSpan dueTime, TimeSpan period) => _timer.Change(dueTime, period);

        public void Dispose() => _timer.Dispose();
    }

    public interface IDirectoryWrapper
    {
        bool Exists(string path);
        void CreateDirectory(string path);
    }

    public sealed class DirectoryWrapper : IDirectoryWrapper
    {
        public bool Exists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    }
}

namespace Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces
{
    using System.Threading;
    using RestSharp;

    public interface IRemediationRestAdapter
    {
        IRestResponse Execute(IRestRequest request, CancellationToken token);
    }
}

namespace Torritix.Remediation.Agent.Common.RestProvider
{
    using System.Threading;
    using RestSharp;
    using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;

    public sealed class RemediationRestAdapter(string baseUrl) : IRemediationRestAdapter
    {
        private readonly RestClient _client = new RestClient(baseUrl);

        public IRestResponse Execute(IRestRequest request, CancellationToken token) =>
            _client.ExecuteAsync(request, token).GetAwaiter().GetResult();
    }
}

namespace Torritix.Remediation.Agent.Common
{
    using System.Collections.Generic;
    using System.Threading;
    using RestSharp;
    using Torritix.Client.Framework.Common;
    using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;

    public delegate void PostProcessRestResponseDelegate(IRestResponse response);

    public abstract class BaseRestWorkUnit(string instanceName, ILog log, IRemediationRestAdapter restAdapter,
        CancellationToken cancelProcessingToken, PostProcessRestResponseDelegate processingDelegate)
    {
        protected string InstanceName { get; } = instanceName;

        protected ILog Log { get; } = log;

        protected (bool, IRestResponse) PerformRestProcessing(string path, Method method, object body, IDictionary<string, string> parameters)
        {
            var request = new RestRequest(path, method);
            if (body != null)
            {
                request.AddJsonBody(body);
            }

            foreach (var parameter in parameters ?? new Dictionary<string, string>())
            {
                request.AddQueryParameter(parameter.Key, parameter.Value);
            }

            var response = restAdapter.Execute(request, cancelProcessingToken);
            if (!response.IsSuccessful)
            {
                Log.Error($"[{InstanceName}] {method} {path} failed: {(int)response.StatusCode} {response.ErrorMessage}");
                return (!cancelProcessingToken.IsCancellationRequested, response);
            }

            processingDelegate(response);
            return (false, response);
        }
    }
}

namespace Torritix.Remediation.Agent.Common.Utilities
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using NJsonSchema;
    using Torritix.Client.Framework.Common;
    using Torritix.Remediation.Agent.Common.Interfaces;
    using Torritix.Remediation.Agent.Common.MicrosoftWrappers;
    using Torritix.Remediation.SQLiteWrapper.Interfaces;

    public sealed class WorkUnitProcessor : IWorkUnitProcessor
    {
        private static readonly TimeSpan RequeueDelay = TimeSpan.FromMinutes(1);
        private readonly BlockingCollection<IWorkUnit> _queue = new BlockingCollection<IWorkUnit>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly List<Thread> _workers = new List<Thread>();
        private readonly ILog _log;
        private readonly string _name;
        private CancellationTokenSource _requeues = new CancellationTokenSource();

        public WorkUnitProcessor(ILog log, string name, int workers)
        {
            _log = log;
            _name = name;
            for (int i = 0; i < workers; i++)
            {
                var worker = new Thread(Work) { IsBackground = true, Name = $"{name} {i}" };
                _workers.Add(worker);
                worker.Start();
            }
        }

        public void AddWorkUnitToQueue(IWorkUnit workUnit) => _queue.Add(workUnit);

        public void ClearQueue()
        {
            Interlocked.Exchange(ref _requeues, new CancellationTokenSource()).Cancel();
            while (_queue.TryTake(out _))
            {
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _requeues.Cancel();
            _workers.ForEach(worker => worker.Join());
        }

        private void Work()
        {
            try
            {
                foreach (var workUnit in _queue.GetConsumingEnumerable(_stop.Token))
                {
                    try
                    {
                        if (workUnit.PerformProcessing())
                        {
                            Task.Delay(RequeueDelay, _requeues.Token)
                                .ContinueWith(_ => _queue.Add(workUnit), TaskContinuationOptions.OnlyOnRanToCompletion);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"[{_name}] Work unit failed: {ex.Message}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    public sealed class JSONSchemaValidator : IJSONSchemaValidator
    {
        public void ReadJsonSchema(string name, string version, out JsonSchema schema)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Schemas", version == null ? $"{name}.json" : $"{name}.{version}.json");
            schema = File.Exists(file) ? JsonSchema.FromFileAsync(file).GetAwaiter().GetResult() : null;
        }

        public bool ValidateSchema(string json, JsonSchema schema, ILog log)
        {
            if (schema == null)
            {
                log?.Error("No JSON schema to validate against");
                return false;
            }

            var errors = schema.Validate(json);
            foreach (var error in errors)
            {
                log?.Error($"JSON schema error: {error}");
            }

            return errors.Count == 0;
        }
    }

    public sealed class BackupAndRecovery : IBackupAndRecovery
    {
        private readonly string _folder;
        private readonly string _name;
        private readonly string _owner;
        private readonly ILog _log;
        private readonly ISQLiteDbMgrFactory _dbMgrFactory;

        public BackupAndRecovery(string folder, string name, string owner, ILog log, ISQLiteDbMgrFactory dbMgrFactory, ISystemThreadingTimerFactory timerFactory)
        {
            _folder = folder;
            _name = name;
            _owner = owner;
            _log = log;
            _dbMgrFactory = dbMgrFactory;
        }

        private string BackupName => _name + "_backup";

        public void InitBackup()
        {
            if (IsSound(_name))
            {
                File.Copy(PathOf(_name), PathOf(BackupName), true);
                _log.Info($"[{_owner}] Backup of {_name} taken.");
            }
        }

        public bool RecoverDatabase()
        {
            if (!IsSound(BackupName))
            {
                return false;
            }

            File.Copy(PathOf(BackupName), PathOf(_name), true);
            _log.Info($"[{_owner}] {_name} restored from its backup.");
            return true;
        }

        private string PathOf(string name) => Path.Combine(_folder, name + ".sqlite");

        private bool IsSound(string name)
        {
            if (!File.Exists(PathOf(name)))
            {
                return false;
            }

            var dbMgr = _dbMgrFactory.CreateInstance(_folder, name);
            try
            {
                return dbMgr.IntegrityCheck();
            }
            finally
            {
                dbMgr.CloseDb();
            }
        }
    }
}
