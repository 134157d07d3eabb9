// Stand-in for the host program's utility library: the members that src/ calls, each doing its
// real work (byte arrays, hex dumps, header tokens, text encodings, chunked/gzip/deflate
// decoding, clipboard and links).
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Fiddler
{
    public static class Utilities
    {
        public static readonly byte[] emptyByteArray = new byte[0];

        public static byte[] Dupe(byte[] bIn)
        {
            return (bIn == null) ? emptyByteArray : (byte[])bIn.Clone();
        }

        public static bool IsNullOrEmpty(byte[] bIn)
        {
            return bIn == null || bIn.Length == 0;
        }

        public static byte[] JoinByteArrays(byte[] arr1, byte[] arr2)
        {
            byte[] arrResult = new byte[arr1.Length + arr2.Length];
            Buffer.BlockCopy(arr1, 0, arrResult, 0, arr1.Length);
            Buffer.BlockCopy(arr2, 0, arrResult, arr1.Length, arr2.Length);
            return arrResult;
        }

        /// <summary>
        /// The text as it is when it has at most iMaxLength characters, else cut to that length
        /// with an ellipsis as its last character.
        /// </summary>
        public static string EllipsizeIfNeeded(string sInput, int iMaxLength)
        {
            if (sInput == null || sInput.Length <= iMaxLength) return sInput;
            return sInput.Substring(0, iMaxLength - 1) + "\u2026";
        }

        public static bool IsRedirectStatus(int iResponseCode)
        {
            return iResponseCode == 301 || iResponseCode == 302 || iResponseCode == 303 || iResponseCode == 307 || iResponseCode == 308;
        }

        /// <summary>
        /// Lines of iBytesPerLine bytes: the hex column, then the bytes as text (printable ASCII,
        /// else '.'), for at most iMaxByteCount bytes.
        /// </summary>
        public static string ByteArrayToHexView(byte[] inArr, int iBytesPerLine, int iMaxByteCount)
        {
            StringBuilder oSB = new StringBuilder();
            int iCount = Math.Min(inArr.Length, iMaxByteCount);
            for (int iLine = 0; iLine < iCount; iLine += iBytesPerLine)
            {
                int iLineLength = Math.Min(iBytesPerLine, iCount - iLine);
                for (int i = 0; i < iBytesPerLine; i++)
                {
                    oSB.Append(i < iLineLength ? inArr[iLine + i].ToString("X2") + " " : "   ");
                }
                oSB.Append(' ');
                for (int i = 0; i < iLineLength; i++)
                {
                    byte b = inArr[iLine + i];
                    oSB.Append((b >= 0x20 && b < 0x7F) ? (char)b : '.');
                }
                oSB.Append("\r\n");
            }
            return oSB.ToString();
        }

        /// <summary>
        /// In a comma-separated list such as "max-age=600, no-cache": null when the token is
        /// absent, "" when it stands bare, else its value without quotes.
        /// </summary>
        public static string GetCommaTokenValue(string sString, string sTokenName)
        {
            foreach (string sPart in sString.Split(','))
            {
                int iEquals = sPart.IndexOf('=');
                string sName = (iEquals < 0) ? sPart : sPart.Substring(0, iEquals);
                if (!sName.Trim().OICEquals(sTokenName)) continue;
                return (iEquals < 0) ? string.Empty : sPart.Substring(iEquals + 1).Trim().Trim('"');
            }
            return null;
        }

        /// <summary>
        /// The charset of Content-Type, else the one a byte-order mark names, else UTF-8.
        /// </summary>
        public static Encoding getEntityBodyEncoding(HTTPHeaders oHeaders, byte[] oBody)
        {
            if (oHeaders != null)
            {
                Match m = Regex.Match(oHeaders["Content-Type"], @"charset\s*=\s*[""']?(?<cs>[^\s;""']+)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    try
                    {
                        return Encoding.GetEncoding(m.Groups["cs"].Value);
                    }
                    catch (ArgumentException)
                    {
                        // An unknown charset falls through to the byte-order mark.
                    }
                }
            }
            if (oBody != null && oBody.Length > 1)
            {
                if (oBody[0] == 0xFF && oBody[1] == 0xFE) return Encoding.Unicode;
                if (oBody[0] == 0xFE && oBody[1] == 0xFF) return Encoding.BigEndianUnicode;
            }
            return Encoding.UTF8;
        }

        public static string GetStringFromArrayRemovingBOM(byte[] arrInput, Encoding oDefaultEncoding)
        {
            int iSkip = 0;
            if (arrInput.Length > 2 && arrInput[0] == 0xEF && arrInput[1] == 0xBB && arrInput[2] == 0xBF) iSkip = 3;
            else if (arrInput.Length > 1 && ((arrInput[0] == 0xFF && arrInput[1] == 0xFE) || (arrInput[0] == 0xFE && arrInput[1] == 0xFF))) iSkip = 2;
            return oDefaultEncoding.GetString(arrInput, iSkip, arrInput.Length - iSkip);
        }

        /// <summary>
        /// Undoes a chunked Transfer-Encoding, then each Content-Encoding from the last applied
        /// to the first. Throws InvalidDataException on bad data or an unknown coding.
        /// </summary>
        public static void utilDecodeHTTPBody(HTTPHeaders oHeaders, ref byte[] arrBody)
        {
            if (oHeaders.ExistsAndContains("Transfer-Encoding", "chunked")) arrBody = Dechunk(arrBody);
            foreach (string sCoding in oHeaders.AllValues("Content-Encoding").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Reverse())
            {
                if (sCoding.OICEquals("identity")) continue;
                arrBody = Decompress(arrBody, sCoding);
            }
        }

        /// <summary>
        /// Tries each of gzip and deflate that the string names, each only on bytes that carry its
        /// header (gzip's 1F 8B, deflate's zlib header), and keeps the first result that decodes;
        /// throws InvalidDataException when none does. bFirstOnly is not used.
        /// </summary>
        public static void DecodeBytes(ref byte[] arrBody, string sEncodings, bool bFirstOnly)
        {
            foreach (string sCoding in new[] { "gzip", "deflate" }.Where(s => sEncodings.OICContains(s)))
            {
                if (!(sCoding == "gzip" ? arrBody.Length > 1 && arrBody[0] == 0x1F && arrBody[1] == 0x8B : HasZlibHeader(arrBody))) continue;
                try
                {
                    arrBody = Decompress(arrBody, sCoding);
                    return;
                }
                catch (InvalidDataException)
                {
                }
            }
            throw new InvalidDataException("None of " + sEncodings + " decodes these bytes.");
        }

        private static byte[] Decompress(byte[] arrBody, string sCoding)
        {
            Stream oStream;
            if (sCoding.OICEquals("gzip") || sCoding.OICEquals("x-gzip"))
            {
                oStream = new GZipStream(new MemoryStream(arrBody), CompressionMode.Decompress);
            }
            else if (sCoding.OICEquals("deflate"))
            {
                // Deflate in HTTP is usually zlib-wrapped: a two-byte header before the raw data.
                int iStart = HasZlibHeader(arrBody) ? 2 : 0;
                oStream = new DeflateStream(new MemoryStream(arrBody, iStart, arrBody.Length - iStart), CompressionMode.Decompress);
            }
            else
            {
                throw new InvalidDataException("Unsupported Content-Encoding: " + sCoding);
            }
            using (oStream)
            {
                MemoryStream oOut = new MemoryStream();
                try
                {
                    oStream.CopyTo(oOut);
                }
                catch (IOException eX)
                {
                    // Mono reports corrupt data as IOException, .NET as InvalidDataException.
                    throw new InvalidDataException(eX.Message, eX);
                }
                return oOut.ToArray();
            }
        }

        private static bool HasZlibHeader(byte[] arrBody)
        {
            return arrBody.Length > 1 && (arrBody[0] & 0x0F) == 8 && ((arrBody[0] << 8) | arrBody[1]) % 31 == 0;
        }

        private static byte[] Dechunk(byte[] arrBody)
        {
            MemoryStream oOut = new MemoryStream();
            int iPos = 0;
            while (true)
            {
                int iLineEnd = Array.IndexOf(arrBody, (byte)'\n', iPos);
                if (iLineEnd < 0) throw new InvalidDataException("Chunk size line is missing.");
                string sSize = Encoding.ASCII.GetString(arrBody, iPos, iLineEnd - iPos).Split(';')[0].Trim();
                int iSize;
                if (!int.TryParse(sSize, System.Globalization.NumberStyles.HexNumber, null, out iSize) || iSize < 0) throw new InvalidDataException("Bad chunk size: " + sSize);
                iPos = iLineEnd + 1;
                if (iSize == 0) return oOut.ToArray();
                if (iPos + iSize > arrBody.Length) throw new InvalidDataException("Chunk runs past the end of the body.");
                oOut.Write(arrBody, iPos, iSize);
                iPos += iSize;
                // Each chunk's data ends with CRLF.
                while (iPos < arrBody.Length && (arrBody[iPos] == '\r' || arrBody[iPos] == '\n')) iPos++;
            }
        }

        public static void LaunchHyperlink(string sURL)
        {
            try
            {
                Process.Start(sURL);
            }
            catch (Exception eX)
            {
                MessageBox.Show(eX.Message, "Cannot open " + sURL);
            }
        }

        public static void CopyToClipboard(string sText)
        {
            if (!string.IsNullOrEmpty(sText)) Clipboard.SetText(sText);
        }

        /// <summary>
        /// Shows the cue in grey while the box is empty and has no focus.
        /// </summary>
        public static void SetCueText(TextBox oTextBox, string sCueText)
        {
            Color colorText = oTextBox.ForeColor;
            EventHandler oShowCue = (s, e) => { if (oTextBox.Text.Length == 0) { oTextBox.ForeColor = Color.Gray; oTextBox.Text = sCueText; } };
            oTextBox.Enter += (s, e) => { if (oTextBox.ForeColor == Color.Gray) { oTextBox.Text = string.Empty; oTextBox.ForeColor = colorText; } };
            oTextBox.Leave += oShowCue;
            oShowCue(oTextBox, EventArgs.Empty);
        }

        public static bool OICEquals(this string inStr, string toMatch)
        {
            return string.Equals(inStr, toMatch, StringComparison.OrdinalIgnoreCase);
        }

        public static bool OICStartsWith(this string inStr, string toMatch)
        {
            return inStr.StartsWith(toMatch, StringComparison.OrdinalIgnoreCase);
        }

        public static bool OICContains(this string inStr, string toMatch)
        {
            return inStr.IndexOf(toMatch, StringComparison.OrdinalIgnoreCase) > -1;
        }

        public static bool OICStartsWithAny(this string inStr, string[] toMatch)
        {
            return toMatch.Any(s => inStr.OICStartsWith(s));
        }
    }
}
