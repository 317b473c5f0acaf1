/*
 * Wraps HTTP access to the update server: a REST client fetches JSON descriptors of downloadable
 * components, and a separate method downloads a file from a link. UpdateUrl sets _isConfigured and
 * builds _restClient, and both fields gate every later request. Each public getter passes a route
 * from ServiceUrls to GetParsedResponse, which runs GetResponse and then ParseResponse.
 * GetResponse returns the "{}" sentinel when the client is unconfigured, the status is not
 * successful or an exception is thrown. Callers therefore get whatever "{}" deserializes to, not
 * an exception, when the server cannot be reached.
 */
using System;
using System.Net;
using System.Runtime.CompilerServices;
using RestSharp;
using Briteza.Common.Logging;
using Briteza.Phoenix.Updater.Utilities.Extensions;

namespace Briteza.Phoenix.Updater.Models.Client
{
    internal class ServiceClient : IServiceClient
    {
        private const string ClassId = nameof(ServiceClient);
        /// <summary>
        /// Sentinel text that GetResponse returns on every failure path, and that ParseResponse
        /// compares against to log an empty response.
        /// </summary>
        private const string EmptyJsonString = "{}";
        
        private readonly ILog _log;
        
        /// <summary>
        /// Set only by UpdateUrl; false when the URL is blank or building the REST client threw,
        /// and in either case GetResponse skips the network.
        /// </summary>
        private bool _isConfigured;
        /// <summary>
        /// A later UpdateUrl call with a blank URL returns before replacing this client, but the
        /// false flag keeps the old client from being used.
        /// </summary>
        private IRestClient _restClient;
        
        public ServiceClient(ILog log, string serverUrl)
        {
            _log = log;
            // Delegating to UpdateUrl means a blank URL leaves the instance unconfigured but
            // usable, and construction does not throw.
            UpdateUrl(serverUrl);
        }

        public bool UpdateUrl(string serverUrl)
        {
            _isConfigured = serverUrl.IsNotWhitespace();
            if (!_isConfigured)
            {
                _log.WarnCallerData(ClassId, $"ServiceClient is not configured properly. Server URL=[{serverUrl}]!");
                return false;
            }

            // If the RestClient constructor throws on the URL, the catch clears the flag, so later
            // requests fall back to the sentinel instead of using a half-built client.
            try
            {
                _restClient = new RestClient(serverUrl);
                _log.TraceCallerData(ClassId, $"Server=[{_restClient.BaseUrl}]. IsConfigured=[{_isConfigured}]");
            }
            catch (Exception e)
            {
                _log.ErrorCallerData(ClassId, $"Exception during initialization of rest client! Server URL=[{serverUrl}].", e);
                _isConfigured = false;
            }

            return _isConfigured;
        }

        public ServerVersionResponse GetCurrentInstaller()
        {
            // Every getter differs only in its route, and each deserializes into
            // ServerVersionResponse, so the same Version/Url/Checksum shape describes the
            // installer, release, feature flags, updater and classifiers.
            return GetParsedResponse<ServerVersionResponse>(ServiceUrls.CurrentPhoenixInstaller);
        }
        
        public ServerVersionResponse GetCurrentVersion()
        {
            return GetParsedResponse<ServerVersionResponse>(ServiceUrls.CurrentPhoenixRelease);
        }

        public ServerVersionResponse GetCurrentFeatureFlags()
        {
            return GetParsedResponse<ServerVersionResponse>(ServiceUrls.CurrentFeatureFlags);
        }

        public ServerVersionResponse GetCurrentFeatureFlagsEarlyAccess()
        {
            return GetParsedResponse<ServerVersionResponse>(ServiceUrls.CurrentFeatureFlagsEarlyAccess);
        }

        public ServerVersionResponse GetCurrentUpdater()
        {
            return GetParsedResponse<ServerVersionResponse>(ServiceUrls.CurrentUpdater);
        }

        public ServerVersionResponse GetNeuralClassifiers()
        {
            return GetParsedResponse<ServerVersionResponse>(ServiceUrls.NeuralClassifiersYolo);
        }

        /// <summary>
        /// Uses the absolute link taken from a server descriptor and ignores _restClient and
        /// _isConfigured. It sends the process user's default network credentials. Exceptions are
        /// not caught here, so callers must handle failed downloads.
        /// </summary>
        public void DownloadFile(string link, string destination)
        {
            _log.DebugCallerData(ClassId, "Link=[" + link + "]. Destination=[" + destination + "]");

            using (var client = new WebClient())
            {
                client.Credentials = CredentialCache.DefaultNetworkCredentials;
                client.DownloadFile(link, destination);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the public getter's name, e.g. "GetCurrentVersion", so the
        /// debug log is attributed to the getter rather than to this helper.
        /// </summary>
        private T GetParsedResponse<T>(string url, [CallerMemberName] string method = "")
        {
            var response = GetResponse(url);
            var serverResponse = ParseResponse<T>(response);

            _log.DebugCallerData(ClassId, "Response=[" + serverResponse.ToJson() + "]", method);

            return serverResponse;
        }

        /// <summary>
        /// Returns either the response body or "{}" and catches every exception, so a network
        /// failure never reaches the public getters.
        /// </summary>
        private string GetResponse(string url)
        {
            if (!_isConfigured)
            {
                return EmptyJsonString;
            }

            try
            {
                var request = new RestRequest(url, Method.GET, DataFormat.Json);
                var response = _restClient.Execute(request);
                
                _log.TraceCallerData(ClassId, $"Response=[{response.IsSuccessful}], [{response.StatusCode}], [{response?.Content}]");

                // IsSuccessful is false for non-2xx statuses and for transport errors; in both
                // cases the body is discarded and the sentinel is returned.
                if (!response.IsSuccessful)
                {
                    _log.WarnCallerData(ClassId, $"Error=[{response.ErrorMessage}], [{response.ErrorException}]");
                
                    return EmptyJsonString;
                }

                return response.Content;
            }
            catch (Exception e)
            {
                _log.ErrorCallerData(ClassId, "Exception during getting current version from server!", e);

                return EmptyJsonString;
            }
        }

        /// <summary>
        /// A null input yields default(T), which is null for reference types. A "{}" input only
        /// adds a warning unless allowEmptyResponse is set, and it is still deserialized.
        /// </summary>
        private T ParseResponse<T>(string json, bool allowEmptyResponse = false)
        {
            if (json == null)
            {
                _log.WarnCallerData(ClassId, "Response is null. Response=[" + json + "]");
                return default(T);
            }

            if (!allowEmptyResponse && json == EmptyJsonString)
            {
                _log.WarnCallerData(ClassId, "Response is empty. Response=[" + json + "]");
            }

            return json.FromJson<T>();
        }
    }
}
