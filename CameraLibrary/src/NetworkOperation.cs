/*
 * Builds the JSON strings exchanged with the other side, and finds this machine's IPv4 address.
 * Both generators fill an ExpandoObject in a fixed order: MODULE, OPERATION, an optional payload,
 * then SESSION. Json.NET writes the keys in that insertion order. The two differ only in naming
 * the payload RESPONSE or PARAMETER.
 */
namespace CameraLibrary
{
    using Newtonsoft.Json;
    using System.Dynamic;
    using System.Net;
    using System.Net.Sockets;
    using System.Linq;

    public class NetworkOperation
    {
        public static IPAddress LocalIPAddress()
        {
            // Returns the first IPv4 entry that the host name resolves to, or null when there is
            // none.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
        }

        /// <summary>
        /// Generate network packet as a response to the client
        /// </summary>
        public static string GenerateDeviceResponse(string session, string module, string operation, dynamic responseObject = null)
        {
            dynamic generatedMessage = new ExpandoObject();

            generatedMessage.MODULE = module;
            generatedMessage.OPERATION = operation;

            // A null payload leaves the key out entirely, e.g. ("s1","M","CONNECT") gives
            // {"MODULE":"M","OPERATION":"CONNECT","SESSION":"s1"}.
            if(responseObject != null)
            {
                generatedMessage.RESPONSE = responseObject;
            }

            generatedMessage.SESSION = session;
            return JsonConvert.SerializeObject(generatedMessage);
        }

        /// <summary>
        /// Generate network packet as a request to the server
        /// </summary>
        public static string GenerateDeviceRequest(string session, string module, string operation, dynamic requestObject = null)
        {
            dynamic generatedMessage = new ExpandoObject();

            generatedMessage.MODULE = module;
            generatedMessage.OPERATION = operation;

            if(requestObject != null)
            {
                generatedMessage.PARAMETER = requestObject;
            }
            
            generatedMessage.SESSION = session;

            return JsonConvert.SerializeObject(generatedMessage);
        }
    }
}
