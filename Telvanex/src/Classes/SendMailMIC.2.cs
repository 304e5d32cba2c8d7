/*
 * Sends notification emails through Microsoft Graph from one fixed sender mailbox, using app-only
 * authentication. Each send builds a new MSAL confidential client, takes a client-credentials
 * token, wraps it in TokenProvider and builds a GraphServiceClient from it, so no token or client
 * is kept between calls. One overload reads a file and mails it as an attachment to the fixed
 * receiver. The other mails caller-supplied HTML text to a caller-supplied address, but only when
 * its flag is set. Both overloads log failures and do not rethrow them, so callers never see a
 * send error.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Graph;
using Microsoft.Graph.Users.Item.ReminderView;
using Microsoft.Identity.Client;
using Telvanex.Shared.Logging;

namespace Telvanex.Classes
{
    public class SendMailMIC
    {
        // App-only auth
        private static string clientId = "YOUR_CLIENT_ID"; // Application (client) ID
        private static string clientSecret = "YOUR_CLIENT_SECRET"; // Client secret
        private static string tenantId = "YOUR_TENANT_ID"; // Directory (tenant) ID
        private const string senderAccountName = "sender@mail.example"; // Sender mailbox
        private const string receiverAccountName = "it_admin@mail.example"; // Receiver mailbox
        /// <summary>
        /// The ".default" scope in the client-credentials flow asks for every application
        /// permission already granted to this app registration; mail sending depends on that grant.
        /// </summary>
        private static string[] scopes = new string[] { "https://graph.microsoft.com/.default" };
        // Helper class to wrap the access token
        private class TokenProvider : Microsoft.Kiota.Abstractions.Authentication.IAccessTokenProvider
        {
            /// <summary>
            /// This holds one fixed token taken at construction, so a provider should live only as
            /// long as that token is valid.
            /// </summary>
            private readonly string _accessToken;
            public TokenProvider(string accessToken) { _accessToken = accessToken; }
            /// <summary>
            /// This returns the same stored token for every request, whatever the URI or context,
            /// and never refreshes it.
            /// </summary>
            public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object>? additionalAuthenticationContext = null, System.Threading.CancellationToken cancellationToken = default)
            {
                return Task.FromResult(_accessToken);
            }
            public Microsoft.Kiota.Abstractions.Authentication.AllowedHostsValidator AllowedHostsValidator { get; }
        }

        private static async Task<string> GetAccessTokenAsync()
        {
            // A new application object is built on every call, so its in-memory token cache starts
            // empty and each send makes a fresh token request.
            var confidentialClientApplication = ConfidentialClientApplicationBuilder
                .Create(clientId)
                .WithClientSecret(clientSecret)
                .WithAuthority(new Uri($"https://login.microsoftonline.com/{tenantId}"))
                .Build();

            var authResult = await confidentialClientApplication
                .AcquireTokenForClient(scopes)
                .ExecuteAsync();

            return authResult.AccessToken;
        }

        private static async Task<GraphServiceClient> GetGraphClientAsync()
        {
            // The token is fetched before the client is built, so an authentication failure
            // surfaces here and ends in the caller's catch block.
            var accessToken = await GetAccessTokenAsync();
            var tokenProvider = new TokenProvider(accessToken); // Wrap the token
            var authProvider = new Microsoft.Kiota.Abstractions.Authentication.BaseBearerTokenAuthenticationProvider(tokenProvider);
            return new GraphServiceClient(authProvider);
        }

        public static async Task SendEmailAsync(string attachmentPath, string nameOfSystem = "")
        {
            try
            {
                var graphClient = await GetGraphClientAsync();

                // Read the attachment file into a byte array
                byte[] fileBytes;
                // FileShare.ReadWrite lets the file be opened while another process or logger
                // still has it open for writing, as a live log file would be.
                using (FileStream fileStream = new FileStream(attachmentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The buffer is sized to the file length at the moment of opening, and the
                    // whole file is read in one call.
                    fileBytes = new byte[fileStream.Length];
                    await fileStream.ReadAsync(fileBytes, 0, (int)fileStream.Length);
                }

                // Create a file attachment
                var attachment = new Microsoft.Graph.Models.FileAttachment
                {
                    OdataType = "#microsoft.graph.fileAttachment",
                    Name = Path.GetFileName(attachmentPath),
                    ContentBytes = fileBytes,
                    ContentType = "application/octet-stream"
                };

                // Create email message with the attachment
                var mailMessage = new Microsoft.Graph.Models.Message
                {
                    Subject = "A fatal error in CAPA occurred",
                    Body = new Microsoft.Graph.Models.ItemBody
                    {
                        ContentType = Microsoft.Graph.Models.BodyType.Html,
                        Content = "A fatal error occurred on System " + nameOfSystem + ". You can find the latest logs attached!"
                    },
                    ToRecipients = new List<Microsoft.Graph.Models.Recipient>
            {
                new Microsoft.Graph.Models.Recipient
                {
                    // The only recipient is the fixed receiver mailbox, so this overload cannot
                    // mail anyone else.
                    EmailAddress = new Microsoft.Graph.Models.EmailAddress
                    {
                        Address = receiverAccountName
                    }
                }
            },
                    Attachments = new List<Microsoft.Graph.Models.Attachment> { attachment }
                };

                // Send the email with the attachment
                await graphClient.Users[senderAccountName]
                    .SendMail
                    .PostAsync(new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody
                    {
                        Message = mailMessage,
                        SaveToSentItems = true
                    });
            }
            catch (Exception ex)
            {
                // Any failure, from token, file read or send, is logged here and swallowed, so the
                // returned task still completes normally.
                var log4net_app = LogFactory.GetLogger(typeof(App));
                log4net_app.Error("Failed to send email via Graph API", ex);
            }
        }

        /// <summary>
        /// HTML text goes to one caller-chosen address with no attachment; SaveToSentItems keeps a
        /// copy in the sender's Sent Items.
        /// </summary>
        public static async Task SendEmailAsync(string emailTo, string messageHeadline, string messageText, bool shouldEmailsBeSent)
        {
            // When the flag is false, nothing runs: no token is requested and the task completes
            // at once.
            if (shouldEmailsBeSent == true)
            {
                try
                {
                    var graphClient = await GetGraphClientAsync();

                    // Create email message
                    var mailMessage = new Microsoft.Graph.Models.Message
                    {
                        Subject = messageHeadline,
                        Body = new Microsoft.Graph.Models.ItemBody
                        {
                            ContentType = Microsoft.Graph.Models.BodyType.Html,
                            Content = messageText
                        },
                        ToRecipients = new List<Microsoft.Graph.Models.Recipient>
                        {
                            new Microsoft.Graph.Models.Recipient
                            {
                                // emailTo is used as given; an invalid address only shows up as a
                                // logged Graph error.
                                EmailAddress = new Microsoft.Graph.Models.EmailAddress
                                {
                                    Address = emailTo
                                }
                            }
                        }
                    };

                    // Send the email
                    await graphClient.Users[senderAccountName]
                        .SendMail
                        .PostAsync(new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody
                        {
                            Message = mailMessage,
                            SaveToSentItems = true
                        });
                }
                catch (Exception ex)
                {
                    // Failures are logged under the App logger, the same as in the attachment
                    // overload, and are not rethrown.
                    var log4net_app = LogFactory.GetLogger(typeof(App));
                    log4net_app.Error("Failed to send email via Graph API", ex);
                }
            }
        }
    }
}
