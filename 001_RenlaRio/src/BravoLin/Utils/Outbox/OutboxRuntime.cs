using BravoLin.Properties;
using RenlaRio.Tasks;
using RenlaRio.Utils.Session;
using Serilog;
using System;
using System.Reflection;

namespace BravoLin.Utils.Outbox
{
    public static class OutboxRuntime
    {
        private static readonly object _gate = new object();

        /// <summary>
        /// Set by Init; null until then.
        /// </summary>
        public static OutboxService Service { get; private set; }

        /// <summary>
        /// Creates the service once, posting to OutboxEndpointUrl with the stored auth token and
        /// refreshing it through a token login.
        /// </summary>
        public static void Init(ILogger logger)
        {
            lock (_gate)
            {
                if (Service != null)
                    return;

                var client = new HttpIngestClient(
                    new Uri(Settings.Default.OutboxEndpointUrl),
                    TimeSpan.FromSeconds(30),
                    "1",
                    Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    SessionHelper.TryGetAuthToken,
                    async ct => Globals.Client != null && (await Globals.Client.TryLoginAsync().ConfigureAwait(false)).Succeeded);
                Service = new OutboxService(client, new OutboxCountCleanupPolicy(), logger);
                logger.Information("[OUTBOX] runtime started endpoint={Endpoint}", Settings.Default.OutboxEndpointUrl);
            }
        }
    }
}
