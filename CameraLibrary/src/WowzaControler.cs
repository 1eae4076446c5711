/*
 * Drives a Wowza media server through its REST API on port 8087, using HTTP requests with Digest
 * credentials and JSON bodies. Callers pick an Operation and call the SendRequestToWowza overload
 * whose arguments match it. That overload passes to the PrepareRequest with the same arguments,
 * which switches to a builder for one endpoint, and every builder ends in SendRequest. A raw JSON
 * string or null comes back, and the public layer turns null into "error". CheckIfStreamExists
 * reads a stream-list reply, and generateRtspUrl builds a playback address from static host
 * settings that are read once when the type is first used.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace CameraLibrary
{
    /// <summary>
    /// Holds no mutable state; every connection setting is static, and the only instance field,
    /// domain, is derived from them, so instances are interchangeable.
    /// </summary>
    public class WowzaControler
    {

        //ip wowza server   ONLINE; WOWZA_HOST names another host
        private static string ipOfWowzaServer = Environment.GetEnvironmentVariable("WOWZA_HOST") ?? "192.168.93.66";
        //ip media server   ONLINE   
        private static string ipOfMediaServer = "192.168.93.48";
        /// <summary>
        /// Used only by the RTSP base below, not by the REST calls, which use port 8087.
        /// </summary>
        private static int rtspServerPort = 1213;
        /// <summary>
        /// Together with password, these build the NetworkCredential that SendRequest registers for
        /// Digest authentication on every call.
        /// </summary>
        private static string login = "wowza";
        private static string password = "<password>";
        /// <summary>
        /// Sent as serverName in the AddStream body and placed in the ConnectStream URL, while
        /// domain repeats the same literal on its own.
        /// </summary>
        private static string serverName = "_defaultServer_";
        //Wowza REST API URL
        private string domain = "http://" + ipOfWowzaServer + ":8087/v2/servers/_defaultServer_/vhosts/_defaultVHost_/applications";
        
        //cameras rtsp URL
        static string wowzaUrl = "rtsp://" + ipOfMediaServer + ":" + rtspServerPort + "/live/";

        /// <summary>
        /// Each value is accepted by only one PrepareRequest overload; passing it to an overload
        /// with a different argument count hits that overload's default branch and yields "error".
        /// </summary>
        public enum Operation
        {
            GET_APPLICATION_LIST, GET_STREAM_LIST, ADD_STREAM, GET_STREAM, UPDATE_STREAM, ADD_APPLICATION, CONNECT_STREAM, DISCONNECT_STREAM, REMOVE_STREAM
        }

        public WowzaControler()
        {

        }
        
        /*
         *  GET
         *  Get ALL applications
         */
        public string SendRequestToWowza(Operation requestType)
        {
            // PrepareRequest returns null for an unsupported operation or a failed request, so
            // both cases reach the same fallback.
            var response = PrepareRequest(requestType);
            if (response != null)
            {
                return response;
            }
            // Callers can't tell a transport failure from a wrong operation; both give this
            // literal, while any server reply, even an empty one, is passed through.
            return "error";
        }

        /*
         *  GET/POST
         *  Get ALL stream files from application on wowza Media server or add application
         */
        public string SendRequestToWowza(Operation requestType, string applicationName)
        {
            // Handles GET_STREAM_LIST and ADD_APPLICATION only; anything else is mapped to
            // "error".
            var response = PrepareRequest(requestType, applicationName);
            if (response != null)
            {
                return response;
            }
            return "error";
        }

        /*
         *  POST/PUT/DELTET/GET
         *  Add, Remove, Get, Update stream file between wowza media and smart system
         */
        public string SendRequestToWowza(Operation requestType, string applicationName, string streamName)
        {
            // Accepts GET_STREAM, CONNECT_STREAM, DISCONNECT_STREAM and REMOVE_STREAM.
            var response = PrepareRequest(requestType, applicationName, streamName);
            if (response != null)
            {
                return response;
            }
            return "error";
        }

        /*
         *  PUT
         *  Add or update stream file between wowza media and smart system
         */
        public string SendRequestToWowza(Operation requestType, string applicationName, string streamName, string uri)
        {
            // Only ADD_STREAM and UPDATE_STREAM are accepted here, where uri is the source the
            // stream file points at.
            var response = PrepareRequest(requestType, applicationName, streamName, uri);
            if (response != null)
            {
                return response;
            }
            return "error";
        }

        /// <summary>
        /// Returns true only when some element of the top-level streamFiles array has an id that
        /// equals streamName exactly, with case counting. For example,
        /// {"streamFiles":[{"id":"cam1"}]} gives true for "cam1" and false for "Cam1".
        /// </summary>
        public bool CheckIfStreamExists(string jsonResponse, string streamName)
        {
            try
            {
                bool isExists = false;
                // With no target type, Json.NET returns a JObject, so the member lookups below
                // resolve at runtime and throw if the shape differs.
                dynamic myObject = JsonConvert.DeserializeObject(jsonResponse);
                // A reply with no streamFiles key, the "error" string, or malformed JSON throws
                // here or above and ends in the catch, which reports false rather than failing.
                foreach (var streamFile in myObject.streamFiles)
                {
                    // Comparing from streamName means a null streamName throws, and so also yields
                    // false, while a null id just fails to match.
                    if (streamName.Equals((string)streamFile.id))
                    {
                        isExists = true;
                        break;
                    }
                }
                return isExists;
            }
            catch (Exception ex)
            {
                // Every parsing error is logged and folded into "not found", so false also covers
                // an unreadable reply.
                Console.WriteLine(ex);
                return false;
            }
        }

        /*
         *  Send request to wowza
         */
        private string PrepareRequest(Operation requestType)
        {
            String responseFromWowzaServer;
            // Only the application-list query exists without further arguments.
            switch (requestType)
            {
                case Operation.GET_APPLICATION_LIST:
                    responseFromWowzaServer = GetApplicationsList();
                    System.Console.WriteLine("Get all applications list");
                    break;
                // Returning null here, not an empty string, is what makes the public overload
                // answer "error".
                default:
                    System.Console.WriteLine("Allowed operations: GET_APPLICATION_LIST");
                    return null;
            }
            System.Console.WriteLine(responseFromWowzaServer);
            return responseFromWowzaServer;
        }

        /*
         *  Send request to wowza
         */
        private string PrepareRequest(Operation requestType, string applicationName)
        {
            // The empty start value is overwritten on every branch that reaches the final return.
            string wowzaResponse = "";
            switch (requestType)
            {
                case Operation.GET_STREAM_LIST:
                    wowzaResponse = GetStreamList(applicationName);
                    System.Console.WriteLine("Get all streams of application");
                    break;
                case Operation.ADD_APPLICATION:
                    // AddApplication is async, and its URI and request set-up run when it is
                    // called, so a bad application name surfaces as an exception only through
                    // task.Result.
                    Task<string> task = AddApplication(applicationName);
                    try
                    {
                        // Result blocks until the POST completes and wraps any failure in an
                        // AggregateException, which the catch below logs through its Message.
                        wowzaResponse = task.Result;
                        System.Console.WriteLine("Add " + applicationName + " application");
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine("exception");
                        System.Console.WriteLine(e.Message);
                        // Null here makes the public overload return "error" after the log lines
                        // below still run.
                        wowzaResponse = null;
                    }
                    System.Console.WriteLine("CONNECTING APPLICATION PROCESSED");
                    break;
                default:
                    System.Console.WriteLine("Allowed operations: GET_STREAM_LIST");
                   // The ADD_APPLICATION case is also accepted, although this message does not
                   // list it.
                   return null;
            }
            System.Console.WriteLine(wowzaResponse);
            return wowzaResponse;
        }

        /*
         *  Send request to wowza
         */
        private string PrepareRequest(Operation requestType, string applicationName, string streamName)
        {
            string wowzaResponse;
            switch (requestType)
            {
                case Operation.GET_STREAM:
                    wowzaResponse = GetStream(applicationName, streamName);
                    System.Console.WriteLine("Get " + streamName + " informations");
                    break;
                case Operation.CONNECT_STREAM:
                    // Blocks on the async call, whereas a synchronous URI error from the other
                    // branches propagates straight out of this method, since only SendRequest
                    // catches.
                    wowzaResponse = ConnectStream(applicationName, streamName).Result;
                    System.Console.WriteLine("Connect stream");
                    break;
                case Operation.DISCONNECT_STREAM:
                    // The target is the live incoming stream "<streamName>.stream" in instance
                    // _definst_, not the stream-file entry, so it needs a stream connected by
                    // CONNECT_STREAM first.
                    wowzaResponse = DisconnectStream(applicationName, streamName);
                    System.Console.WriteLine("Remove stream");
                    break;
                case Operation.REMOVE_STREAM:
                    wowzaResponse = RemoveStream(applicationName, streamName);
                    System.Console.WriteLine("Remove stream");
                    break;
                default:
                    System.Console.WriteLine("Allowed operations: GET_STREAM, CONNECT_STREAM, DISCONNECT_STREAM, REMOVE_STREAM");
                    return null;
            }
            System.Console.WriteLine(wowzaResponse);
            return wowzaResponse;
        }

        /*
         *  Send Request to wowza
         */
        private string PrepareRequest(Operation requestType, string applicationName, string streamName, string uri)
        {
            string wowzaResponse;
            switch (requestType)
            {
                case Operation.ADD_STREAM:
                    // AddStream itself blocks on SendRequest, so Result here waits on a task that
                    // is already finished.
                    wowzaResponse = AddStream(applicationName, streamName, uri).Result;
                    System.Console.WriteLine("Add stream");
                    break;
                case Operation.UPDATE_STREAM:
                    // Replaces only the uri of an existing stream file; the name comes from the
                    // URL path.
                    wowzaResponse = UpdateStream(applicationName, streamName, uri);
                    System.Console.WriteLine("Update stream");
                    break;
                default:
                    System.Console.WriteLine("Allowed operations: ADD_STREAM, UPDATE_STREAM");
                    return null;
            }
            System.Console.WriteLine(wowzaResponse);
            return wowzaResponse;
        }

        /*
         *  request: 
         *      POST/{application}/ 
         *  JSON body:
         *      application, stream, security, advanced and transcoder settings
         */
        private async Task<string> AddApplication(string applicationName)
        {
            // Both the request target and every restURI in the body below are derived from this
            // same application path.
            string url = domain + "/" + applicationName;
            Uri wowzaApplicationsUri = new Uri(url);
            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "POST";
            // Publishing and playback are open: any client may write, and no password or token
            // method is set.
            dynamic securityConfig = new ExpandoObject();
            securityConfig.restURI = domain + "/" + applicationName + "/security";
            securityConfig.secureTokenVersion = 0;
            securityConfig.clientStreamWriteAccess = "*";
            securityConfig.publishPasswordFile = "";
            securityConfig.publishRTMPSecureURL = "";
            securityConfig.publishBlockDuplicateStreamNames = "false";
            securityConfig.publishRequirePassword = "false";
            securityConfig.publishAuthenticationMethod = "none";
            securityConfig.secureTokenHashAlgorithm = "";
            securityConfig.secureTokenQueryParametersPrefix = "";
            securityConfig.playRequireSecureConnection = "false";
            securityConfig.secureTokenOriginSharedSecret = "";
            securityConfig.secureTokenUseTEAForRTMP = "false";
            securityConfig.secureTokenIncludeClientIPInHash = "false";
            securityConfig.playAuthenticationMethod = "none";
            // One advanced setting turns on CORS headers for the HTTP streamer section, which is
            // the same entry AddCORSHeaders posts.
            List<object> advancedSettingsList = new List<object>();
            dynamic advSettingsObj = new ExpandoObject();
            advSettingsObj.enabled = "true";
            advSettingsObj.canRemove = "true";
            advSettingsObj.name = "httpCORSHeadersEnabled";
            advSettingsObj.value = "true";
            advSettingsObj.defaultValue = "true";
            advSettingsObj.type = "Boolean";
            advSettingsObj.sectionName = "Application";
            advSettingsObj.section = "/Root/Application/HTTPStreamer";
            advSettingsObj.documented = "true";
            advancedSettingsList.Add(advSettingsObj);

            // A live stream type with the Cupertino packetizer, so published streams are
            // packetized for HTTP delivery.
            dynamic config = new ExpandoObject();
            config.restURI = url;
            config.streamType = "live";
            // Json.NET serializes this List as a JSON array, and each ExpandoObject as an object
            // whose keys follow assignment order.
            config.liveStreamPacketizer = new List<object>()
            {
                "cupertinostreamingpacketizer"
            };

            dynamic appProperties = new ExpandoObject();
            appProperties.restURI = url;
            appProperties.name = applicationName;
            appProperties.appType = "Live";
            appProperties.clientStreamReadAccess = "*";
            appProperties.clientStreamWriteAccess = "*";
            appProperties.description = "Application for " + applicationName;
            appProperties.streamConfig = config;
            appProperties.securityConfig = securityConfig;
            appProperties.advancedSettings = advancedSettingsList;
            // One transcoder template entry named "transcode", whose href points below this
            // application's transcoder/templates path.
            dynamic template = new ExpandoObject();
            template.id = "transcode";
            template.href = domain + "/" + applicationName + "/transcoder/templates/transcode";
            List<object> templatesList = new List<object>();
            templatesList.Add(template);
            dynamic templates = new ExpandoObject();
            templates.templates = templatesList;
            templates.restURI = domain + "/" + applicationName + "/transcoder/templates";
            dynamic transcoderConfig = new ExpandoObject();
            transcoderConfig.templates = templates;
            transcoderConfig.restURI = domain + "/" + applicationName + "/transcoder";
            transcoderConfig.available = "true";
            transcoderConfig.licensed = "true";
            // Numeric and boolean values stay JSON numbers and booleans here, while most flags
            // above are sent as the strings "true" and "false".
            transcoderConfig.licenses = -1;
            transcoderConfig.licensesInUse = 0;
            transcoderConfig.liveStreamTranscoder = "transcoder";
            // These ${...} strings are plain C# literals with no $ prefix, so the placeholders
            // reach the server unexpanded for it to resolve.
            transcoderConfig.templatesInUse = "${SourceStreamName}.xml,transcode.xml";
            transcoderConfig.profileDir = "${com.wowza.wms.context.VHostConfigHome}/transcoder/profiles";
            transcoderConfig.templateDir = "${com.wowza.wms.context.VHostConfigHome}/transcoder/templates";
            transcoderConfig.createTemplateDir = false;
            appProperties.transcoderConfig = transcoderConfig;
            // The whole nested ExpandoObject tree becomes one JSON document at this point,
            // including the security, stream, advanced and transcoder sections.
            String json = JsonConvert.SerializeObject(appProperties);
            // The body must be written before SendRequest asks for the response, so this call has
            // to stay ahead of it.
            request = AddJsonToRequest(request, json);
            return await SendRequest(myWebRequest, request, wowzaApplicationsUri);
        }

        /*
         *  request: 
         *      POST/{application}/adv 
         *  JSON body:
         *      security and advanced settings enabling CORS headers
         */
        private async Task<string> AddCORSHeaders(string applicationName)
        {
            // Posts to the application's adv sub-resource, so the application must already exist.
            string url = domain + "/" + applicationName + "/adv";
            Uri wowzaApplicationsUri = new Uri(url);
            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "POST";
            dynamic appProperties = new ExpandoObject();
            appProperties.restURI = url;
            appProperties.version = "1430682096001";
            List<object> advancedSettingsList = new List<object>();
            dynamic securityConfig = new ExpandoObject();
            securityConfig.restURI = domain + "/" + applicationName + "/security";
            securityConfig.publishRequirePassword = "false";
            securityConfig.publishRTMPSecureURL = "";
            securityConfig.publishAuthenticationMethod = "none";
            securityConfig.playRequireSecureConnection = "false";
            securityConfig.playAuthenticationMethod = "none";
            dynamic advSettingsObj = new ExpandoObject();
            advSettingsObj.enabled = "true";
            advSettingsObj.canRemove = "true";
            advSettingsObj.name = "httpCORSHeadersEnabled";
            advSettingsObj.value = "true";
            advSettingsObj.defaultValue = "true";
            advSettingsObj.type = "Boolean";
            advSettingsObj.sectionName = "Application";
            advSettingsObj.section = "/Root/Application/HTTPStreamer";
            advancedSettingsList.Add(advSettingsObj);
            appProperties.advancedSettings = advancedSettingsList;
            appProperties.securityConfig = securityConfig;
            String json = JsonConvert.SerializeObject(appProperties);
            request = AddJsonToRequest(request, json);
            // The async method blocks on Result, so callers that await it get a task that has
            // already finished.
            return SendRequest(myWebRequest, request, wowzaApplicationsUri).Result;
        }

        /*
         *  request: 
         *      POST/{application}/StreamFiles/ 
         *  headers: 
         *      Accept: application/json;charset=ISO-8859-1
         *      Content-Type: application/json;charset=ISO-8859-1
         *  JSON body:
         *   {
                    "name": "stream1", 
                    "serverName": "_defaultServer_",
                    "uri":"sample.mp4" 
                    }
         */
        private async Task<string> AddStream(string applicationName, string streamName, string uri)
        {
            // The path is lowercase streamfiles under the application, and applicationName and
            // streamName are inserted unencoded.
            string url = "/" + applicationName + "/streamfiles";
            Uri wowzaApplicationsUri = new Uri(domain + url);
            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "POST";
            // JObject.ToString gives indented JSON with exactly the three keys name, serverName
            // and uri.
            JObject jsonObject = new JObject();
            jsonObject.Add("name", streamName);
            jsonObject.Add("serverName", serverName);
            jsonObject.Add("uri", uri);
            request = AddJsonToRequest(request, jsonObject.ToString());
            return SendRequest(myWebRequest, request, wowzaApplicationsUri).Result;
        }

        /*
         *  request: 
         *      GET/{application}/StreamFiles/{stream file name}/ 
         *  headers: 
         *      Accept: application/json;charset=ISO-8859-1
         */
        private string GetStream(string applicationName, string streamName)
        {
            // A local that only shares its name with the static RTSP base; that field is
            // untouched.
            string wowzaUrl = "/" + applicationName + "/streamfiles/" + streamName;
            Uri wowzaApplicationsUri = new Uri(domain + wowzaUrl);
            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "GET";
            return SendRequest(myWebRequest, request, wowzaApplicationsUri).Result;
        }

        /*
         *  request: 
         *      PUT/{application}/actions/restart?appInstance=_definst_ 
        */
        private string ResetApplication(string applicationName)
        {
            // A bodyless PUT that triggers the server's restart action for the named application.
            string wowzaUrl = "/" + applicationName + "/actions/restart";
            Uri wowzaApplicationsUri = new Uri(domain + wowzaUrl);
            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "PUT";
            return SendRequest(myWebRequest, request, wowzaApplicationsUri).Result;
        }

        /*
        *  request: 
        *      PUT/{application}/streamfiles/{stream file name}/actions/connect?connectAppName=live&appInstance=_definst_&mediaCasterType=rtp
        */
        private async Task<string> ConnectStream(string applicationName, string streamName)
        {
            // Built from the server root instead of domain: the stream file is addressed at vhost
            // level, and the target application travels in the connectAppName query value, with
            // mediaCasterType fixed to rtp.
            string wowzaUrl = "http://" + ipOfWowzaServer + ":8087/v2/servers/"+ serverName+ "/vhosts/_defaultVHost_/streamfiles/" + streamName + "/actions/connect?connectAppName=" + applicationName + "&appInstance=_definst_&mediaCasterType=rtp";
            Uri wowzaApplicationsUri = new Uri(wowzaUrl);
            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "PUT";
            return SendRequest(myWebRequest, request, wowzaApplicationsUri).Result;
        }

        /*
         *  request: 
         *      PUT/{application}/StreamFiles/{stream file name}/actions/disconnectStream 
         *  
         */
        private string DisconnectStream(string applicationName, string streamName)
        {
            // A stream "cam1" in application "live" becomes
            // .../applications/live/instances/_definst_/incomingstreams/cam1.stream/actions/disconnectStream.
            string wowzaUrl = domain + "/" + applicationName + "/instances/_definst_/incomingstreams/" + streamName + ".stream/actions/disconnectStream";
            Uri wowzaApplicationsUri = new Uri(wowzaUrl);
            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "PUT";
            return SendRequest(myWebRequest, request, wowzaApplicationsUri).Result;
        }

        /*
         *  request: 
         *      PUT/{application}/StreamFiles/{stream file name}/ 
         *  headers: 
         *      Accept: application/json;charset=ISO-8859-1
         *      Content-Type: application/json;charset=ISO-8859-1
         *  JSON body:
                {
                    "uri":"sample.mp4"
                    }
         */
        private string UpdateStream(string applicationName, string streamName, string uri)
        {
            // The body carries only uri, so the stream's name and server stay as they were.
            string url = "/" + applicationName + "/streamfiles/" + streamName;
            Uri wowzaApplicationsUri = new Uri(domain + url);
            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "PUT";
            JObject jsonObject = new JObject();
            jsonObject.Add("uri", uri);
            request = AddJsonToRequest(request, jsonObject.ToString());
            return SendRequest(myWebRequest, request, wowzaApplicationsUri).Result;
        }

        /*
        *  request: 
        *      DELETE/{application}/StreamFiles/{stream file name}/ 
        *  headers: 
        *      Accept: application/json;charset=ISO-8859-1
        *      Content-Type: application/json;charset=ISO-8859-1 
        */
        private string RemoveStream(string applicationName, string streamName)
        {
            // A DELETE with no body; the reply text is returned as with the other calls.
            string url = domain + "/" + applicationName + "/streamfiles/" + streamName;
            Uri wowzaApplicationsUri = new Uri(url);
            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "DELETE";
            return SendRequest(myWebRequest, request, wowzaApplicationsUri).Result;
        }

        /*
        *  request: 
        *      GET/applications/  
        */
        private String GetApplicationsList()
        {
            // The bare root lists every application on the default vhost.
            Uri wowzaApplicationsUri = new Uri(domain);
            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "GET";
            return SendRequest(myWebRequest, request, wowzaApplicationsUri).Result;
        }

        /*
        *  request: 
        *      GET/{application}/StreamFiles/ 
        *  headers: 
        *      Accept: application/json;charset=ISO-8859-1
        */
        private String GetStreamList(string applicationName)
        {
            // The reply is the JSON that CheckIfStreamExists expects, with its streamFiles array.
            string url = "/" + applicationName + "/streamfiles";
            Uri wowzaApplicationsUri = new Uri(domain + url);

            WebRequest myWebRequest = WebRequest.Create(wowzaApplicationsUri);
            HttpWebRequest request = (HttpWebRequest)myWebRequest;
            request.Method = "GET";
            return SendRequest(myWebRequest, request, wowzaApplicationsUri).Result;
        }

        /*
         *  request: 
         *      Send request to Wowza media server
        */
        private async Task<string> SendRequest(WebRequest myWebRequest, HttpWebRequest request, Uri wowzaApplicationsUri)
        {
            try
            {
                // A fresh credential cache per call, keyed to this exact URI and the Digest
                // scheme, so the credentials are offered only for that address.
                NetworkCredential myNetworkCredential = new NetworkCredential(login, password);
                CredentialCache myCredentialCache = new CredentialCache();
                // Add the network credentials to the cache.
                myCredentialCache.Add(wowzaApplicationsUri, "Digest", myNetworkCredential);
                // Every request, bodyless or not, gets the same JSON content type and accept
                // headers.
                request.ContentType = "application/json; charset=UTF-8";
                request.Accept = "application/json";
                // Specify to authenticate with the Web server before sending data.
                request.PreAuthenticate=true;
                // The response call below is what performs the authentication exchange with these
                // credentials.
                request.Credentials = myCredentialCache;
                // The body must be fully written before this call; AddJsonToRequest writes it
                // through GetRequestStream, and the request goes out with these headers here.
                using WebResponse myWebResponse = await myWebRequest.GetResponseAsync();
                using Stream responseStream = myWebResponse.GetResponseStream();
                // The server's reply is JSON in UTF-8.
                using StreamReader myStreamReader = new StreamReader(responseStream, Encoding.UTF8);
                // Reads the entire body into one string; an empty reply gives "" rather than null,
                // so it passes through the public overloads.
                string wowzaResponse = myStreamReader.ReadToEnd();
                // Close the response.
                responseStream.Close();
                myWebResponse.Close();
                return wowzaResponse;
            }
            catch (Exception e)
            {
                // Any failure, from a network error to an HTTP error status, is logged here and
                // never rethrown.
                Console.WriteLine(e.ToString());
                // An error status comes with its own response, released here.
                (e as WebException)?.Response?.Close();
                // Null is the only failure signal, which the PrepareRequest and SendRequestToWowza
                // chain turns into "error".
                return null;
            }
        }

        /*
         *  Read response to string from WebResponse object
        */
        private static string ReadStreamFromResponse(WebResponse response)
        {
            // The reader uses StreamReader's default encoding detection instead of forcing UTF-8
            // as SendRequest does.
            using (Stream responseStream = response.GetResponseStream())
            using (StreamReader sr = new StreamReader(responseStream))
            {
                string strContent = sr.ReadToEnd();
                return strContent;
            }
        }

        /// <summary>
        /// Writes the JSON body through the request stream and returns the same request object for
        /// chaining, or null after a logged failure.
        /// </summary>
        private HttpWebRequest AddJsonToRequest(HttpWebRequest request, string json)
        {
            try
            {
                // The body is sent in UTF-8, as the header says.
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                // Disposing the stream at the end of the using block completes the body before the
                // response is requested.
                using (Stream os = request.GetRequestStream())
                {
                    os.Write(bytes, 0, bytes.Length);
                }
                // The same instance comes back, so the caller's reassignment keeps myWebRequest
                // and request pointing at one object.
                return request;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // A null here reaches SendRequest, whose first use of request throws inside its
                // try, so the whole call ends as null.
                return null;
            }
        }

        /*
         *  Generate RTSP URL for acces to camera streaming from rtmp server
         */
        public string generateRtspUrl(string camName)
        {
            // No encoding or checking of camName: "cam1" gives the base ending in
            // ":1213/live/cam1", and an empty name gives the base alone.
            return wowzaUrl + camName;
        }
    }
}
