namespace Torritix.Remediation.Agent.Plugin.Rules
{
    using System.Threading;
    using Torritix.Remediation.Agent.Common.Interfaces;
    using Torritix.Remediation.Agent.Common.RestProvider.RestAdapterInterfaces;
    using Torritix.Remediation.Agent.Common.Utilities;
    using Torritix.Remediation.Agent.Common;
    using Torritix.Client.Framework.Common;
    using RestSharp;

    /// <summary>
    /// Custom work unit that download rules from the Service.
    /// </summary>
    public sealed class RulesDownloadWorkUnit : BaseRestWorkUnit, IWorkUnit
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RulesDownloadWorkUnit" /> class.
        /// </summary>
        /// <param name="log">Agent's logger</param>
        /// <param name="restAdapter">Agent's REST adapter</param>
        /// <param name="cancelProcessingToken">Agent's work unit completion token</param>
        /// <param name="processingDelegate">The method to post-process the response</param>
        public RulesDownloadWorkUnit(
            ILog log,
            IRemediationRestAdapter restAdapter,
            CancellationToken cancelProcessingToken,
            PostProcessRestResponseDelegate processingDelegate)
            : base(nameof(RulesDownloadWorkUnit), log, restAdapter, cancelProcessingToken, processingDelegate)
        {
        }

        /// <summary>
        /// Implements the work necessary to download rules from the Torritix Remediation Service.
        /// </summary>
        /// <returns>Indicates whether this work unit should be requeued for another round of processing at a later time.</returns>
        public bool PerformProcessing()
        {
            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - Begin");

            // Only the first element of the result tuple is used; it tells the processor whether
            // to requeue this work unit. The response body is not read here, because the base
            // class hands it to the post-processing delegate passed in the constructor.
            var response = PerformRestProcessing(Resources.DownloadRulesPath, Method.GET, null, null);

            Log.Debug($"[{InstanceName}] {nameof(PerformProcessing)} - End");

            // Returning true asks the processor to run this unit again later; false drops it.
            return response.Item1;
        }
    }
}
