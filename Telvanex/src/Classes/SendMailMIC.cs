/*
 * Sends plain-text e-mails through the Microsoft Graph sendMail endpoint, signing in as an
 * application with a certificate taken from the Windows certificate store. The MSAL client is
 * built lazily on the first read of IsAvailable or the first send. When no usable certificate is
 * found, that client stays null and both send methods return without doing anything. Each send
 * builds a fresh GraphServiceClient around a newly acquired token and posts the message from the
 * fixed sender mailbox. Failures during that step are logged rather than rethrown. One overload
 * mails a file as an attachment to the fixed diagnostic receiver; the other mails caller-supplied
 * text to a given address.
 */
using Telvanex.Shared.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions.Authentication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Telvanex.Classes
{
    public class SendMailMIC
    {
        private const string clientId = "YOUR_CLIENT_ID";
        private const string tenantId = "YOUR_TENANT_ID";
        private const string CertificateSubject = "CN=CAPA Graph Mail";

        // Technical email user that sends the mails
        private const string senderAccountName = "sender@company.example";
        // Default recipient for diagnostic mails (e.g. log files after a fatal error)
        private const string receiverAccountName = "admin@company.example";

        /// <summary>
        /// The .default scope asks for whatever application permissions are granted to the client
        /// ID, which is the form a client-credentials request uses.
        /// </summary>
        private static readonly string[] scopes = new[] { "https://graph.microsoft.com/.default" };

        private static readonly log4net.ILog logger = LogFactory.GetLogger(typeof(SendMailMIC));

        /// <summary>
        /// The client is built at most once per process, even under concurrent first access. A null
        /// result (no certificate) is cached as well, so a certificate installed later is only
        /// picked up after the process restarts.
        /// </summary>
        private static readonly Lazy<IConfidentialClientApplication> application = new Lazy<IConfidentialClientApplication>(CreateApplication, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Whether this computer can send e-mails, i.e. whether the authentication certificate is
        /// installed. Probers without the certificate operate without e-mail notifications.
        /// </summary>
        public static bool IsAvailable => application.Value != null;

        /// <summary>
        /// Looks up the certificate and, if one is found, builds the confidential client bound to
        /// the fixed tenant authority. Returning null here is what makes IsAvailable false.
        /// </summary>
        private static IConfidentialClientApplication CreateApplication()
        {
            var certificate = FindCertificate();
            if (certificate == null)
            {
                logger.Info($"No certificate '{CertificateSubject}' on this machine: e-mails are not sent.");
                return null;
            }
            logger.Info($"E-mail certificate found (thumbprint {certificate.Thumbprint}, valid until {certificate.NotAfter:dd.MM.yyyy}).");

            return ConfidentialClientApplicationBuilder
                .Create(clientId)
                .WithCertificate(certificate)
                .WithAuthority(new Uri($"https://login.microsoftonline.com/{tenantId}"), true)
                .Build();
        }

        /// <summary>
        /// Searches the current user's personal store before the machine store and returns the
        /// first match found. Because validOnly is false, chain trust is not checked. Only
        /// certificates that have a private key and are inside their validity window are kept, and
        /// of those the one expiring last wins. For example, of two matches expiring in one year
        /// and in two years, the two-year one is taken.
        /// </summary>
        private static X509Certificate2 FindCertificate()
        {
            // Current user store first, then the machine-wide store (deployment to CNC PCs)
            foreach (var storeLocation in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                try
                {
                    using var store = new X509Store(StoreName.My, storeLocation);
                    // OpenExistingOnly avoids creating a store that is absent. The
                    // CryptographicException this can raise is caught below, and the search moves
                    // on to the next location.
                    store.Open(OpenFlags.OpenExistingOnly);
                    var now = DateTime.Now;
                    var certificate = store.Certificates.Find(
                            X509FindType.FindBySubjectDistinguishedName, CertificateSubject, validOnly: false)
                        .OfType<X509Certificate2>()
                        .Where(c => c.HasPrivateKey && c.NotBefore <= now && now < c.NotAfter)
                        .OrderByDescending(c => c.NotAfter)
                        .FirstOrDefault();
                    if (certificate != null)
                        return certificate;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    logger.Warn($"Could not read the {storeLocation} certificate store", ex);
                }
            }
            return null;
        }

        private static async Task<GraphServiceClient> GetGraphClientAsync()
        {
            // Both callers check IsAvailable first, so Value has already been created and is
            // non-null here.
            var application = SendMailMIC.application.Value;

            // The client credentials token is valid for up to an hour and cached by MSAL
            var result = await application
                .AcquireTokenForClient(scopes)
                .ExecuteAsync()
                .ConfigureAwait(false);

            // The provider hands out this one token for its whole lifetime. Because every send
            // calls this method again, a token renewed by MSAL is picked up on the next send.
            var authProvider = new BaseBearerTokenAuthenticationProvider(new TokenProvider(result.AccessToken));

            return new GraphServiceClient(authProvider);
        }

        /// <summary>
        /// Mails the file at attachmentPath to the fixed diagnostic receiver, with nameOfSystem in
        /// the body. Nothing is sent without a certificate. Exceptions from token acquisition, file
        /// reading or posting are logged and swallowed, so the caller gets no signal of failure.
        /// </summary>
        public static async Task SendEmailAsync(string attachmentPath, string nameOfSystem = "")
        {
            if (!IsAvailable)
                return;
            try
            {
                var graphClient = await GetGraphClientAsync().ConfigureAwait(false);

                byte[] attachmentBytes;
                // FileShare.ReadWrite lets the file be read while another handle still has it open
                // for writing. The whole file is buffered in memory because the attachment takes
                // its content as a single byte array.
                using (var fileStream = new FileStream(attachmentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var memoryStream = new MemoryStream())
                {
                    await fileStream.CopyToAsync(memoryStream).ConfigureAwait(false);
                    attachmentBytes = memoryStream.ToArray();
                }

                var attachment = new FileAttachment
                {
                    OdataType = "#microsoft.graph.fileAttachment",
                    Name = Path.GetFileName(attachmentPath),
                    ContentBytes = attachmentBytes,
                    ContentType = "application/octet-stream"
                };

                var message = new Message
                {
                    Subject = "A fatal error in CAPA occurred",
                    Body = new ItemBody
                    {
                        Content = "A fatal error occurred on System " + nameOfSystem + ". You can find the latest logs attached!",
                        ContentType = BodyType.Text
                    },
                    ToRecipients = new List<Recipient>
                    {
                        new Recipient { EmailAddress = new EmailAddress { Address = receiverAccountName } }
                    },
                    Attachments = new List<Attachment> { attachment }
                };

                // The request goes to the sender's own sendMail route. SaveToSentItems keeps a
                // copy of the message in that mailbox.
                await graphClient.Users[senderAccountName].SendMail
                    .PostAsync(new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody
                    {
                        Message = message,
                        SaveToSentItems = true
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send email via Graph API", ex);
            }
        }

        /// <summary>
        /// Sends messageText as plain text to emailTo from the same sender. When shouldEmailsBeSent
        /// is false, or no certificate exists, the method returns at once. Failures are logged and
        /// not rethrown, as in the other overload.
        /// </summary>
        public static async Task SendEmailAsync(string emailTo, string messageHeadline, string messageText,
            bool shouldEmailsBeSent)
        {
            if (!shouldEmailsBeSent || !IsAvailable)
                return;
            try
            {
                var graphClient = await GetGraphClientAsync().ConfigureAwait(false);

                var message = new Message
                {
                    Subject = messageHeadline,
                    Body = new ItemBody
                    {
                        Content = messageText,
                        ContentType = BodyType.Text
                    },
                    ToRecipients = new List<Recipient>
                    {
                        new Recipient { EmailAddress = new EmailAddress { Address = emailTo } }
                    }
                };

                await graphClient.Users[senderAccountName].SendMail
                    .PostAsync(new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody
                    {
                        Message = message,
                        SaveToSentItems = true
                    })
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send email via Graph API", ex);
            }
        }

        /// <summary>
        /// Returns the same bearer token for every request, whatever the URI or context. A new
        /// token is only used when a new provider is created.
        /// </summary>
        private class TokenProvider : IAccessTokenProvider
        {
            private readonly string _accessToken;

            public TokenProvider(string accessToken)
            {
                _accessToken = accessToken;
            }

            public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null,
                CancellationToken cancellationToken = default)
            {
                return Task.FromResult(_accessToken);
            }

            public AllowedHostsValidator AllowedHostsValidator { get; }
        }
    }
}
