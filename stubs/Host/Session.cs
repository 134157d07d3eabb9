// Stand-in for the host program's session: one request and its response, built from the raw
// bytes of each (start line, headers, empty line, body).
using System;
using System.Collections.Generic;
using System.IO;

namespace Fiddler
{
    public enum SessionStates
    {
        Done,
        HandTamperRequest,
        HandTamperResponse
    }

    public class RequestPart
    {
        public HTTPRequestHeaders headers;
    }

    public class ResponsePart
    {
        public HTTPResponseHeaders headers;
    }

    public class Session
    {
        public RequestPart oRequest = new RequestPart();
        public ResponsePart oResponse = new ResponsePart();
        public byte[] requestBodyBytes;
        public byte[] responseBodyBytes;
        public SessionStates state = SessionStates.Done;
        public Dictionary<string, string> oFlags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Session(byte[] arrRequest, byte[] arrResponse)
        {
            oRequest.headers = Parser.ParseRequest(SplitMessage(arrRequest, out requestBodyBytes));
            oResponse.headers = Parser.ParseResponse(SplitMessage(arrResponse, out responseBodyBytes));
        }

        private static string SplitMessage(byte[] arrMessage, out byte[] arrBody)
        {
            int iHeadersEnd, iBodyOffset;
            HTTPHeaderParseWarnings oWarnings;
            if (!Parser.FindEntityBodyOffsetFromArray(arrMessage, out iHeadersEnd, out iBodyOffset, out oWarnings))
            {
                throw new InvalidDataException("No empty line ends the headers.");
            }
            arrBody = new byte[arrMessage.Length - iBodyOffset];
            Buffer.BlockCopy(arrMessage, iBodyOffset, arrBody, 0, arrBody.Length);
            return CONFIG.oHeaderEncoding.GetString(arrMessage, 0, iHeadersEnd);
        }

        /// <summary>
        /// CONNECT requests open a tunnel.
        /// </summary>
        public bool isTunnel
        {
            get { return oRequest.headers.HTTPMethod.OICEquals("CONNECT"); }
        }

        /// <summary>
        /// The request path when it is absolute, else the Host header and the path over http.
        /// </summary>
        public string fullUrl
        {
            get
            {
                string sPath = oRequest.headers.RequestPath;
                if (sPath.OICStartsWithAny(new[] { "http://", "https://" }) || isTunnel) return sPath;
                return "http://" + oRequest.headers["Host"] + sPath;
            }
        }

        public bool isHTTPS
        {
            get { return fullUrl.OICStartsWith("https://"); }
        }

        /// <summary>
        /// The host of the request, without its port.
        /// </summary>
        public string hostname
        {
            get
            {
                string sHost = isTunnel ? oRequest.headers.RequestPath : oRequest.headers["Host"];
                int iColon = sHost.LastIndexOf(':');
                return (iColon > 0 && !sHost.EndsWith("]")) ? sHost.Substring(0, iColon) : sHost;
            }
        }

        /// <summary>
        /// The response body after its transfer and content encodings are undone, as text in its
        /// entity-body encoding.
        /// </summary>
        public string GetResponseBodyAsString()
        {
            byte[] arrBody = Utilities.Dupe(responseBodyBytes);
            try
            {
                Utilities.utilDecodeHTTPBody(oResponse.headers, ref arrBody);
            }
            catch (InvalidDataException)
            {
                // Undecodable bodies are read as they came.
                arrBody = responseBodyBytes;
            }
            return Utilities.GetStringFromArrayRemovingBOM(arrBody, Utilities.getEntityBodyEncoding(oResponse.headers, arrBody));
        }
    }

    public class WebSocketMessage
    {
        private readonly byte[] arrPayload;

        public WebSocketMessage(byte[] arrPayload)
        {
            this.arrPayload = arrPayload;
        }

        public byte[] PayloadAsBytes()
        {
            return arrPayload;
        }
    }
}
