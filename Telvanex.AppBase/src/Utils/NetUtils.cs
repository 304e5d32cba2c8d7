using System;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace Telvanex.Base.Utils
{
    /// <summary>
    /// Small helpers for reading data from web servers.
    /// </summary>
    public static class NetUtils
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// True for an absolute http or https address.
        /// </summary>
        public static bool IsHttp(Uri uri)
        {
            return uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Downloads the JSON at uri and reads it as a data contract of type T. Blocks the calling
        /// thread; a failed download or bad JSON throws.
        /// </summary>
        public static T GetObjectFromRemoteJson<T>(Uri uri, CancellationToken cancellationToken)
        {
            using var stream = client.GetStreamAsync(uri, cancellationToken).GetAwaiter().GetResult();
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }
}
