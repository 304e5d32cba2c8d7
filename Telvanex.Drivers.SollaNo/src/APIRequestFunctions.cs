/*
 * Wraps a pressure controller's HTTP JSON API as blocking calls. Each wrapper serializes any
 * request body with System.Text.Json, takes the shared lock, calls GETRequest or PostContent
 * (which prefix "api/" and throw on a non-success status), and blocks on the task with .Result or
 * .Wait(). Replies are deserialized with Newtonsoft JSON.NET. A single HttpClient is built in the
 * constructor against SollaNoDriver.ApiServerUrl and used by every call until Dispose. Because the
 * lock is held through each request and its wait, calls made from several threads reach the device
 * one at a time.
 */
using Telvanex.Drivers.SollaNo.Model;
using log4net;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Telvanex.Shared.Logging;
using Newtonsoft.Json;
using static System.Net.WebRequestMethods;
using System.Text;
using Drivers.SollaNo.Model;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Telvanex.Drivers.SollaNo
{
    /// <summary>
    /// Owns the HttpClient, so the instance must be disposed to release it; no request can be made
    /// after that.
    /// </summary>
    internal class APIRequestFunctions : IDisposable
    {
        /// <summary>
        /// Shared by all requests, so the base address and Accept header set in the constructor
        /// apply to every call.
        /// </summary>
        private HttpClient Client;

        private readonly ILog logger;

        /// <summary>
        /// Held by every wrapper across the whole exchange, including the blocking wait, so two
        /// threads never have requests in flight at once through these methods.
        /// </summary>
        readonly object Lock;

        private string APIServerURL { get; set; }

        internal APIRequestFunctions()
        {
            logger = LogFactory.GetLogger(typeof(APIRequestFunctions));
            Lock = new object();

            logger.Debug("Trying to connect to pressure controller");
            // Link-local address by default (SollaNoDriver.ApiServerUrl); every relative path below
            // is resolved against it through BaseAddress.
            APIServerURL = SollaNoDriver.ApiServerUrl;

            Client = new HttpClient();
            // A request running longer than this is cancelled, and the wrapper caller sees the
            // cancellation wrapped in an AggregateException.
            Client.Timeout = TimeSpan.FromSeconds(60);
            // Clearing before adding leaves exactly one Accept value, "application/json".
            Client.DefaultRequestHeaders.Accept.Clear();
            Client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            Client.BaseAddress = new Uri(APIServerURL);
        }

        /// <summary>
        /// Returns the raw response body for GET "api/" + resource. A non-2xx status throws
        /// HttpRequestException from EnsureSuccessStatusCode; the status line and headers are
        /// logged, then the exception is rethrown unchanged. The response is disposed on every
        /// path.
        /// </summary>
        internal async Task<string> GETRequest(string resource)
        {
            HttpResponseMessage response = null;
            try
            {
                response = await this.Client.GetAsync("api/" + resource);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException)
            {
                // response is still null when GetAsync itself failed, for example on a refused
                // connection, so only status failures get logged.
                if (response != null)
                {
                    logger.Error("Response from the GET call: " + response.ToString());
                }

                throw;
            }
            finally
            {
                // The body has already been read into a string before this runs, so disposing here
                // does not affect the returned value.
                response?.Dispose();
            }
        }

        /// <summary>
        /// Posts content to "api/" + path and ignores the reply body on success. PostAsync sits
        /// outside the try, so a transport failure propagates without logging. The content object
        /// is not disposed here; each caller owns it through its using declaration.
        /// </summary>
        internal async Task PostContent(string path, StringContent content)
        {
            var response = await Client.PostAsync("api/" + path, content);

            try
            {
                // Throws HttpRequestException on a non-2xx status, which is logged and then
                // rethrown.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                if (response != null)
                {
                    logger.Error("Response from the POST call: " + response.ToString());
                }

                throw;
            }
            finally
            {
                response?.Dispose();
            }
        }

        internal Mode GetMode()
        {
            try
            {
                lock (Lock)
                {
                    // .Result blocks until the request finishes; any failure inside GETRequest
                    // reaches the caller wrapped in an AggregateException rather than as the bare
                    // HttpRequestException.
                    return JsonConvert.DeserializeObject<Mode>(GETRequest("mode").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Sends {"mode":…,"drain":…}; the JSON names come from the anonymous type's member names,
        /// since no naming policy is set. For example, SetMode("x") sends drain as false.
        /// </summary>
        internal void SetMode(string mode, bool drain = false)
        {
            try
            {
                lock (Lock)
                {
                    // Here the content is built inside the lock, unlike the other setters; the
                    // using declaration disposes it only after Wait returns, so the body stays
                    // valid for the whole post.
                    using var content = new StringContent(JsonSerializer.Serialize(new { mode, drain }), Encoding.UTF8, "application/json");
                    PostContent("mode", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal void Reboot()
        {
            try
            {
                lock (Lock)
                {
                    // An empty anonymous object serializes to "{}", so the reboot post carries an
                    // empty JSON object as its body.
                    using var content = new StringContent(JsonSerializer.Serialize(new { }), Encoding.UTF8, "application/json");
                    PostContent("reboot", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the query from all three arguments. For example, GetPressure(100) requests
        /// "api/pressure?max=100&amp;lastId=-1&amp;subsamling=1", so lastId -1 and subsampling 1
        /// are sent when the caller omits them.
        /// </summary>
        internal PressureReturnValueModel GetPressure(uint max, int lastId = -1, uint subsampling = 1)
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<PressureReturnValueModel>(GETRequest("pressure" + $"?max={max}&lastId={lastId}&subsamling={subsampling}").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal TargetPressureModel GetTargetPressure()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<TargetPressureModel>(GETRequest("pressure/target").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends {"targetPressure":value}. The content is built before the lock is taken, so
        /// serialization does not hold up other callers.
        /// </summary>
        internal void SetTargetPressure(float targetPressure)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(new { targetPressure = targetPressure }), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("pressure/target", content).Wait();

                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal ResservoirPressureModel GetResservoirPressure()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<ResservoirPressureModel>(GETRequest("pressure/reservoir").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// The whole model is written by System.Text.Json but read back at
        /// GetActivePressureSequence by Newtonsoft. A property's JSON name must therefore come out
        /// the same under both libraries for a round trip to match.
        /// </summary>
        internal void SetActivePressureSequence(PressureSequenceModel ps)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(ps), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("sequence", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal PressureSequenceModel GetActivePressureSequence()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<PressureSequenceModel>(GETRequest("sequence").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Fetches one stored sequence by number; id 3 requests "api/sequence/3".
        /// </summary>
        internal PressureSequenceModel GetActivePressureSequence(uint id)
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<PressureSequenceModel>(GETRequest("sequence/" + id.ToString()).Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The id goes both in the path and in the body as {"id":id}.
        /// </summary>
        internal void StartPressureSequence(uint id)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(new { id = id }), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent($"sequence/{id}/start", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// The model is posted as the body to "sequence/{id}/skip". GetProgressOfSequence reads the
        /// same model type back from "sequence/{id}/progress".
        /// </summary>
        internal void SkipPulseOfSequence(uint id, RepetitionAndPulseModel model)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(model), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent($"sequence/{id}/skip", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        internal RepetitionAndPulseModel GetProgressOfSequence(uint id)
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<RepetitionAndPulseModel>(GETRequest($"sequence/{id}/progress").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal ErrorModel GetLastError()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<ErrorModel>(GETRequest("lasterror").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal FrequencyModel GetFrequency()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<FrequencyModel>(GETRequest("config/freq").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal PIDCoefficientsModel GetPIDCoefficients()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<PIDCoefficientsModel>(GETRequest("config/pid").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal void PostPIDCoefficients(PIDCoefficientsModel pid)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(pid), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("config/pid", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal PressureRangeModel GetSupportedPressureRange()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<PressureRangeModel>(GETRequest("config/range").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal ReservoirRangesModel GetConfiguredReservoirRange()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<ReservoirRangesModel>(GETRequest("config/reservoir").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal FlowSensorConfigModel GetFlowSensorSettings()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<FlowSensorConfigModel>(GETRequest("config/flow").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal void SetFlowSensorSettings(FlowSensorConfigModel model)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(model), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("config/flow", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Posts the full FlowSensorConfigModel, not only a threshold value, to a separate path
        /// from SetFlowSensorSettings.
        /// </summary>
        internal void SetFlowSensorThreshold(FlowSensorConfigModel model)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(model), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("config/flow/threshold", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Newtonsoft ignores the System.Text.Json [JsonPropertyName] on this model. The read
        /// therefore relies on Newtonsoft's case-insensitive match of "enable" to the property
        /// name, while the write in SetLiquidSensorSettings uses the attribute.
        /// </summary>
        internal LiquidSensorConfigModel GetLiquidSensorSettings()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<LiquidSensorConfigModel>(GETRequest("config/liquid").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal void SetLiquidSensorSettings(LiquidSensorConfigModel model)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(model), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("config/liquid", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        internal HardwareAndFirmwareVersionsModel GetHardwareAndFirmwareVersions()
        {

            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<HardwareAndFirmwareVersionsModel>(GETRequest("config/version").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        internal MaxPulsesModel GetMaximumNumberPulsesAllowedPerSequence()
        {

            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<MaxPulsesModel>(GETRequest("config/sequences").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal ConfigurationModel GetSystemConfiguration()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<ConfigurationModel>(GETRequest("config/system").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal ConfigurationModel GetUserConfiguration()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<ConfigurationModel>(GETRequest("config/user").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal void SetUserConfiguration(ConfigurationModel model)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(model), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("config/user", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        internal BrightnessModel GetCurrentDisplayConfiguration()
        {
            try
            {
                lock (Lock)
                {
                    return JsonConvert.DeserializeObject<BrightnessModel>(GETRequest("config/display").Result);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal void SetCurrentDisplayConfiguration(BrightnessModel model)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(model), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("config/display", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Posts "{}" to "update/reset". The class keeps no state about uploads and enforces no
        /// order among update/reset, update/data and update/write; callers sequence these calls
        /// themselves.
        /// </summary>
        internal void UnlockUploadDataMemory()
        {

            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(new { }), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("update/reset", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The argument's static type is object, and System.Text.Json serializes an object-typed
        /// value by its runtime type. Whatever model is passed therefore has its own public
        /// properties sent.
        /// </summary>
        internal void UploadData(object model)
        {

            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(model), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("update/data", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Posts the model to "update/write"; like the other update calls, it does not check
        /// whether any data was uploaded before.
        /// </summary>
        internal void StoreUploadedData(PreviouslyStoredDataModel model)
        {

            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(model), Encoding.UTF8, "application/json");

                lock (Lock)
                {
                    PostContent("update/write", content).Wait();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Disposing the client makes any later request on this instance throw
        /// ObjectDisposedException, wrapped in an AggregateException by the blocking wrappers.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
