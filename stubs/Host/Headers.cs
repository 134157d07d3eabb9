// Stand-in for the host program's HTTP header classes and header parser: the members that src/
// calls, parsing and writing real HTTP/1.x headers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Fiddler
{
    public class HTTPHeaderItem
    {
        public string Name;
        public string Value;

        public HTTPHeaderItem(string sName, string sValue)
        {
            Name = sName;
            Value = sValue;
        }
    }

    /// <summary>
    /// Header lines in their order. Names compare case-insensitively.
    /// </summary>
    public abstract class HTTPHeaders : IEnumerable<HTTPHeaderItem>
    {
        protected readonly List<HTTPHeaderItem> storage = new List<HTTPHeaderItem>();

        public string HTTPVersion = "HTTP/1.1";

        /// <summary>
        /// The first value of the named header, or string.Empty when it is absent.
        /// </summary>
        public string this[string sHeaderName]
        {
            get
            {
                HTTPHeaderItem oItem = storage.FirstOrDefault(h => h.Name.OICEquals(sHeaderName));
                return (oItem == null) ? string.Empty : oItem.Value;
            }
        }

        public HTTPHeaderItem Add(string sName, string sValue)
        {
            HTTPHeaderItem oItem = new HTTPHeaderItem(sName, sValue);
            storage.Add(oItem);
            return oItem;
        }

        public bool Exists(string sHeaderName)
        {
            return storage.Any(h => h.Name.OICEquals(sHeaderName));
        }

        public bool ExistsAndContains(string sHeaderName, string sHeaderValue)
        {
            return storage.Any(h => h.Name.OICEquals(sHeaderName) && h.Value.OICContains(sHeaderValue));
        }

        public List<HTTPHeaderItem> FindAll(string sHeaderName)
        {
            return storage.FindAll(h => h.Name.OICEquals(sHeaderName));
        }

        /// <summary>
        /// The values of every header of that name, joined by ", ".
        /// </summary>
        public string AllValues(string sHeaderName)
        {
            return string.Join(", ", FindAll(sHeaderName).Select(h => h.Value));
        }

        /// <summary>
        /// The value of a token inside a header, unquoted: CP in P3P: CP="NOI DSP" gives NOI DSP.
        /// Null when the header or the token is absent.
        /// </summary>
        public string GetTokenValue(string sHeaderName, string sTokenName)
        {
            Match m = Regex.Match(this[sHeaderName], @"(?:^|[\s,;])" + Regex.Escape(sTokenName) + @"\s*=\s*(?:""(?<v>[^""]*)""|(?<v>[^\s,;]*))", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups["v"].Value : null;
        }

        protected byte[] ToByteArray(string sStartLine, bool bStartLine, bool bHeaderLines, bool bEmptyLine)
        {
            StringBuilder oSB = new StringBuilder();
            if (bStartLine) oSB.Append(sStartLine).Append("\r\n");
            if (bHeaderLines)
            {
                foreach (HTTPHeaderItem oItem in storage) oSB.Append(oItem.Name).Append(": ").Append(oItem.Value).Append("\r\n");
            }
            if (bEmptyLine) oSB.Append("\r\n");
            return CONFIG.oHeaderEncoding.GetBytes(oSB.ToString());
        }

        public IEnumerator<HTTPHeaderItem> GetEnumerator()
        {
            return storage.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class HTTPRequestHeaders : HTTPHeaders
    {
        public string HTTPMethod = string.Empty;
        public string RequestPath = string.Empty;

        public byte[] ToByteArray(bool bStartLine, bool bEmptyLine, bool bHeaderLines)
        {
            return ToByteArray(HTTPMethod + " " + RequestPath + " " + HTTPVersion, bStartLine, bHeaderLines, bEmptyLine);
        }
    }

    public class HTTPResponseHeaders : HTTPHeaders
    {
        /// <summary>
        /// The status code and reason, e.g. "200 OK".
        /// </summary>
        public string HTTPResponseStatus = string.Empty;

        public int HTTPResponseCode
        {
            get { return int.Parse(HTTPResponseStatus.Split(' ')[0]); }
        }

        public byte[] ToByteArray(bool bStartLine, bool bEmptyLine)
        {
            return ToByteArray(HTTPVersion + " " + HTTPResponseStatus, bStartLine, true, bEmptyLine);
        }
    }

    [Flags]
    public enum HTTPHeaderParseWarnings
    {
        None = 0,
        EndedWithLFLF = 1
    }

    public static class Parser
    {
        /// <summary>
        /// Finds the empty line that ends the headers: iHeadersEnd is where it starts and
        /// iEntityBodyOffset where the body starts. False, with both 0, when there is none.
        /// </summary>
        public static bool FindEntityBodyOffsetFromArray(byte[] arrData, out int iHeadersEnd, out int iEntityBodyOffset, out HTTPHeaderParseWarnings oWarnings)
        {
            oWarnings = HTTPHeaderParseWarnings.None;
            for (int i = 0; i + 1 < arrData.Length; i++)
            {
                if (arrData[i] != '\n') continue;
                if (arrData[i + 1] == '\n')
                {
                    oWarnings = HTTPHeaderParseWarnings.EndedWithLFLF;
                    iHeadersEnd = i + 1;
                    iEntityBodyOffset = i + 2;
                    return true;
                }
                if (arrData[i + 1] == '\r' && i + 2 < arrData.Length && arrData[i + 2] == '\n')
                {
                    iHeadersEnd = i + 1;
                    iEntityBodyOffset = i + 3;
                    return true;
                }
            }
            iHeadersEnd = iEntityBodyOffset = 0;
            return false;
        }

        public static HTTPRequestHeaders ParseRequest(string sHeaders)
        {
            HTTPRequestHeaders oHeaders = new HTTPRequestHeaders();
            string[] arrStart = ParseHeaderLines(sHeaders, oHeaders).Split(' ');
            if (arrStart.Length != 3 || arrStart.Any(s => s.Length < 1)) throw new InvalidDataException("Malformed request line: " + string.Join(" ", arrStart));
            oHeaders.HTTPMethod = arrStart[0];
            oHeaders.RequestPath = arrStart[1];
            oHeaders.HTTPVersion = arrStart[2];
            return oHeaders;
        }

        public static HTTPResponseHeaders ParseResponse(string sHeaders)
        {
            HTTPResponseHeaders oHeaders = new HTTPResponseHeaders();
            string sStartLine = ParseHeaderLines(sHeaders, oHeaders);
            if (!Regex.IsMatch(sStartLine, @"^HTTP/\S+ \d{3}( |$)")) throw new InvalidDataException("Malformed status line: " + sStartLine);
            oHeaders.HTTPVersion = sStartLine.Substring(0, sStartLine.IndexOf(' '));
            oHeaders.HTTPResponseStatus = sStartLine.Substring(sStartLine.IndexOf(' ') + 1);
            return oHeaders;
        }

        /// <summary>
        /// Adds the "Name: Value" lines up to the first empty one and returns the start line.
        /// </summary>
        private static string ParseHeaderLines(string sHeaders, HTTPHeaders oHeaders)
        {
            string[] arrLines = sHeaders.Replace("\r\n", "\n").Split('\n');
            for (int i = 1; i < arrLines.Length && arrLines[i].Length > 0; i++)
            {
                int iColon = arrLines[i].IndexOf(':');
                if (iColon < 1) throw new InvalidDataException("Malformed header line: " + arrLines[i]);
                oHeaders.Add(arrLines[i].Substring(0, iColon).Trim(), arrLines[i].Substring(iColon + 1).Trim());
            }
            return arrLines[0].Trim();
        }
    }
}
