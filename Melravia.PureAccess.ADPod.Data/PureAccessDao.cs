/*
 * Wraps the PureAccess Active Directory REST API as a client that sends HTTP basic credentials
 * read from the local configuration. The constructor pings the authentication endpoint and refuses
 * to create the object if that fails, then starts a timer that repeats the ping every five
 * minutes. Each public call builds a request under the activedirectory API path via
 * GenerateRequest, runs it on a fresh RestClient through ExecuteRequest, and counts only HTTP 200
 * as success, throwing otherwise. GetADConfiguration is the one call that also hands a 404 back to
 * its caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using RestSharp;
using RestSharp.Authenticators;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Common.Exceptions;
using Melravia.PureAccess.ADPod.Data.Requests;
using Melravia.PureAccess.ADPod.Entity;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Timers;

namespace Melravia.PureAccess.ADPod.Data
{
    public class PureAccessDao : IPureAccessDao
    {
        private readonly ILocalConfigDao localConfigDao;
        /// <summary>
        /// Prefix for every resource built by GenerateRequest; each endpoint is appended with its
        /// own leading slash.
        /// </summary>
        private static string apiUrl = "/api/v0/activedirectory";
        /// <summary>
        /// Re-authentication interval in milliseconds: 300000 ms is 5 minutes.
        /// </summary>
        private const int FIVE_MINUTES = 300000;
        /// <summary>
        /// Timeout in milliseconds, set on both the request and the client: 600000 ms is 10
        /// minutes.
        /// </summary>
        private const int REQUEST_TIMEOUT = 600000;
        /// <summary>
        /// LocalConfig must already hold the PureAccess URL and credentials, because the
        /// authentication ping reads them here. A failed ping throws, so an instance only exists
        /// after one successful ping.
        /// </summary>
        public PureAccessDao(ILocalConfigDao localConfigDao)
        {
            this.localConfigDao = localConfigDao;
            if (!SetRequestTokens())
            {
                throw new Exception("Pure Access Authentication Failed");
            }
            SetReAuthTimer();
        }

        /// <summary>
        /// Posts {"update": true} to updateADGroups. Unlike the sibling update calls, a failure
        /// here is raised as AuthException, with the response body appended to the message.
        /// </summary>
        public IRestResponse UpdateGroups()
        {
            var restRequest = GenerateRequest("/updateADGroups", Method.POST);
            var body = new ActiveDirectoryUpdateRequest { update = true };
            restRequest.AddJsonBody(body);
            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new AuthException("Error updating groups" + response.Content, response.ErrorException);
            }

            return response;
        }

        /// <summary>
        /// Same shape as UpdateGroups against updateADFields, but a failure raises a plain
        /// Exception.
        /// </summary>
        public IRestResponse UpdateFields()
        {
            var restRequest = GenerateRequest("/updateADFields", Method.POST);
            var body = new ActiveDirectoryUpdateRequest { update = true };
            restRequest.AddJsonBody(body);
            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error updating fields" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse UpdateConfig()
        {
            var restRequest = GenerateRequest("/updateADConfig", Method.POST);
            var body = new ActiveDirectoryUpdateRequest { update = true };
            restRequest.AddJsonBody(body);
            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error updating config" + response.Content, response.ErrorException);
            }

            return response;
        }

        /// <summary>
        /// Sends no parameters, so the only input the server receives is the basic-auth
        /// credentials.
        /// </summary>
        public IRestResponse GetTenant()
        {
            var restRequest = GenerateRequest("/getTenantForActiveDirectoryByUser", Method.GET);

            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error getting tenant" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse GetADConfiguration(long tenantId)
        {
            var restRequest = GenerateRequest("/getADConfigurationByTenantId", Method.GET);

            IRestResponse response = ExecuteRequest(restRequest);

            // A 404 is handed back instead of thrown, so a caller must check StatusCode to tell a
            // missing configuration from a 200 response.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return response;
            }

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error getting AD configuration for tenant" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse SendUsersPartialSync(string userListJson, long tenantId)
        {

            // Both values travel as string parameters: the users as a prebuilt JSON string, and
            // the tenant id through ToString, so 42 becomes "42".
            Dictionary<String, String> parameters = new Dictionary<string, string>();

            parameters.Add("users", userListJson);
            parameters.Add("tenantId", tenantId.ToString());

            var restRequest = GenerateRequest("/doADPartialSync", parameters, Method.POST);

            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error performing the partial sync" + response.Content, response.ErrorException);
            }

            return response;
        }

        /// <summary>
        /// Sends one chunk of users as a JSON body in which each user is a string-to-string
        /// dictionary; isFullSyncComplete and requestUUID are sent with every chunk.
        /// </summary>
        public IRestResponse SendUsersInitialFullSync(List<Dictionary<string, string>> userList, long tenantId, bool isFullSyncComplete, string requestUUID)
        {
            var restRequest = GenerateRequest("/doADFullSyncChunk", Method.POST);
            var body = new SendUsersInitialFullSyncRequest { isFullSyncComplete = isFullSyncComplete, adUserList = userList, requestUUID = requestUUID };

            restRequest.AddJsonBody(body);

            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error performing the initial full sync: " + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse SaveAdGroups(String groups, long tenantId, bool isFirstGroupChunk)
        {

            var restRequest = GenerateRequest("/saveADGroups", Method.POST);


            // Because groups is already a string, the serializer writes it as a single JSON string
            // value inside the body, not as a nested array.
            var body = new SaveADGroupsRequest { groups = groups, isFirstGroupChunk = isFirstGroupChunk };
            restRequest.AddJsonBody(body);

            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error saving AD Groups" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse SaveADFields(string fields, long tenantId)
        {

            var restRequest = GenerateRequest("/saveADFields", Method.POST);

            var body = new SaveADFieldsRequest { adFields = fields };
            restRequest.AddJsonBody(body);
            
            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error saving AD fields" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse SaveADGroupFields(String fields)
        {

            var restRequest = GenerateRequest("/saveADGroupFields", Method.POST);

            // Unlike the other save calls, the fields go as a plain request parameter instead of a
            // JSON body, and a failure raises SyntaxErrorException.
            restRequest.AddParameter("fields", fields);

            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new SyntaxErrorException("Error saving ad group fields" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse GetFieldMapping(long tenantId)
        {
            var restRequest = GenerateRequest("/getADFieldMapping", Method.GET);

            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error getting field mapping" + response.Content, response.ErrorException);
            }

            return response;
        }

        public IRestResponse GetGroupMapping(long tenantId)
        {
            var restRequest = GenerateRequest("/getADGroupMapping", Method.GET);

            IRestResponse response = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(response))
            {
                throw new Exception("Error getting group mapping" + response.Content, response.ErrorException);
            }

            return response;
        }

        /// <summary>
        /// Returns true only when the ping answers 200 OK. Any other status, including a transport
        /// failure, logs the response content and returns false. Nothing from the response is
        /// stored, and later requests authenticate by sending the same basic credentials again
        /// through BuildClient.
        /// </summary>
        public bool SetRequestTokens()
        {
            // Both settings are process-wide ServicePointManager state and affect every HTTP
            // connection in the process. The added callback accepts a server certificate only when
            // validation reported no SSL policy errors.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            var restRequest = new RestRequest();
            
            // This path is not under apiUrl, and it runs on a separate client that keeps
            // RestSharp's default timeout instead of REQUEST_TIMEOUT.
            restRequest.Resource = "api/v0/authentication/pingPureAccessForADConnect";
            restRequest.Method = Method.POST;

            var client = new RestClient
            {
                BaseUrl = new Uri(localConfigDao.LocalConfig.PAUrl ?? ""),
                Authenticator = new HttpBasicAuthenticator(localConfigDao.LocalConfig.PAUsername, localConfigDao.LocalConfig.PAPassword)
            };
            IRestResponse authenticationResponse = client.Execute(restRequest);
            if (authenticationResponse.StatusCode == HttpStatusCode.OK)
            {
                LogUtil.Info("Authentication Succeeded");
                return true;
            }

            LogUtil.Error("Authentication failed: " + authenticationResponse.Content);
            return false;
            
        }

        private RestRequest GenerateRequest(String restEndpoint, Method method)
        {
            return GenerateRequest(restEndpoint, null, method);
        }

        /// <summary>
        /// Builds the resource by concatenation, so "/saveADFields" becomes
        /// "/api/v0/activedirectory/saveADFields". The request is not executed here: callers add a
        /// body or parameters and pass it to ExecuteRequest.
        /// </summary>
        public RestRequest GenerateRequest(string restEndPoint, Dictionary<string, string> parameters, Method method)
        {
            var restRequest = new RestRequest();
            restRequest.Resource = apiUrl + restEndPoint;
            restRequest.Method = method;
            restRequest.Timeout = REQUEST_TIMEOUT;

            //the api only takes JSON
            restRequest.AddHeader("Content-type", "application/json");

            if (parameters != null)
            {

                // Each entry is added with AddParameter's default GetOrPost type, which RestSharp
                // puts in the query string for GET and in the form body for POST.
                foreach (KeyValuePair<string, string> parameter in parameters)
                {
                    restRequest.AddParameter(parameter.Key, parameter.Value);
                }
            }

            return restRequest;
        }
        
        /// <summary>
        /// Posts the message as a single parameter. A failure raises AuthException, and unlike the
        /// other calls its message omits the response content.
        /// </summary>
        public IRestResponse SendMessageToPureAccess(String message)
        {
            Dictionary<String, String> parameters = new Dictionary<string, string>();

            parameters.Add("message", message);
            
            var restRequest = GenerateRequest("/postADMessage", parameters, Method.POST);

            IRestResponse messageResponse = ExecuteRequest(restRequest);

            if (!IsResponseSuccess(messageResponse))
            {
                throw new AuthException("Error sending message to PureAccess", messageResponse.ErrorException);
            }

            return messageResponse;
        }

        /// <summary>
        /// Only HTTP 200 counts as success. Other 2xx codes such as 201 or 204, and transport
        /// failures, which report status 0, are treated as errors by every caller.
        /// </summary>
        private bool IsResponseSuccess(IRestResponse response)
        {
            return response.StatusCode == HttpStatusCode.OK;
        }
        
        /// <summary>
        /// System.Timers.Timer repeats by default through AutoReset, so once Enabled is set,
        /// Elapsed fires every five minutes on a thread-pool thread.
        /// </summary>
        private void SetReAuthTimer()
        {
            //Set reconnect timer to 5 minutes
            System.Timers.Timer aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new ElapsedEventHandler(ReAuthenticate);
            aTimer.Interval = FIVE_MINUTES;
            aTimer.Enabled = true;
        }

        /// <summary>
        /// The bool from SetRequestTokens is ignored, so a failed re-authentication is only logged.
        /// Later requests still go out with the configured credentials.
        /// </summary>
        private void ReAuthenticate(object source, ElapsedEventArgs args)
        {
            LogUtil.Info("Re Authentiating");
            SetRequestTokens();
            LogUtil.Info("Done Re Authenticating");
        }

        /// <summary>
        /// A new client is built for every request, so changes to PAUrl or the credentials in
        /// LocalConfig apply to the next call without rebuilding the dao.
        /// </summary>
        private IRestResponse ExecuteRequest(RestRequest request)
        {
            return BuildClient().Execute(request);
        }

        private RestClient BuildClient()
        {
            return new RestClient
            {
                BaseUrl = new Uri(localConfigDao.LocalConfig.PAUrl),
                Timeout = REQUEST_TIMEOUT,
                Authenticator = GetBasicHttpAuthentication()
            };
        }

        /// <summary>
        /// Reads the username and password at call time, which keeps each request in step with the
        /// current LocalConfig values.
        /// </summary>
        private HttpBasicAuthenticator GetBasicHttpAuthentication()
        {
            return new HttpBasicAuthenticator(localConfigDao.LocalConfig.PAUsername, localConfigDao.LocalConfig.PAPassword);

        }
    }
}
