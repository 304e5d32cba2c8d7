/*
 * Checks for a newer version on a background task. It reads a JSON document from the configured
 * server URI (30-second timeout) and compares its "version" with the executing assembly's version.
 * If the server's version is higher, it posts a status message whose Download action opens the
 * "url" in the shell and whose Later action closes the message. Shutdown cancels the shared token,
 * and that cancellation ends a check silently.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Telvanex.Shared.Logging;
using Telvanex.StatusManager;
using UI = Telvanex.Resources.UI;

namespace Telvanex.Updater
{
    /// <summary>
    /// Asks the update server (Properties.Settings Updates_ServerUri, a JSON document
    /// {"version": "1.2.3", "url": "download page"}) whether a newer version exists, and offers it in
    /// the status bar. Any failure is only logged.
    /// </summary>
    public class UpdateHandler
    {
        private readonly ILog logger = LogFactory.GetLogger(typeof(UpdateHandler));
        private readonly StatusManagerVM statusManager;
        /// <summary>
        /// One token serves every check; once Shutdown has cancelled it, any later call to
        /// StartCheckForUpdates ends at once in the silent OperationCanceledException branch.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new();

        public UpdateHandler(StatusManagerVM statusManager)
        {
            this.statusManager = statusManager;
        }

        public void StartCheckForUpdates()
        {
            // The caller returns immediately, and every exception is handled inside the task.
            Task.Run(async () =>
            {
                try
                {
                    using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                    var json = await client.GetStringAsync(Properties.Settings.Default.Updates_ServerUri, cancellation.Token);
                    using var doc = JsonDocument.Parse(json);
                    // A missing property or a null or malformed version throws, and the general
                    // catch below logs it.
                    var latest = Version.Parse(doc.RootElement.GetProperty("version").GetString());
                    var url = doc.RootElement.GetProperty("url").GetString();
                    if (latest > Assembly.GetExecutingAssembly().GetName().Version)
                        OfferUpdate(latest, url);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    logger.Warn("Could not check for updates", ex);
                }
            });
        }

        public void Shutdown() => cancellation.Cancel();

        private void OfferUpdate(Version latest, string url)
        {
            statusManager.AddMessage(new StatusMessage(MessageType.Info, string.Format(UI.Update_QuestionFormat, latest), false,
                new DelegateStatusAction("Download", UI.Update_QuestionDownloadHint, msg =>
                {
                    // UseShellExecute hands the URL to the system's default handler instead of
                    // trying to run it as an executable.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    msg.Close(true);
                }),
                new DelegateStatusAction("Later", UI.Update_QuestionLaterHint, msg => msg.Close(true))));
        }
    }
}
