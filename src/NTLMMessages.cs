/*
 * Decodes the three NTLM messages (negotiate, challenge and authenticate) from raw tokens into
 * readable text. Each subclass's Parse first calls ReadHeader with its message type and the
 * offsets of its flags and version. ReadHeader must come first because it stores the token that
 * ReadBytes, ReadField and ReadString read from. ToString hands the subclass's fields to Describe,
 * which puts the shared signature, type, version and flag list in front of them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Fiddler;

namespace Standard
{
    /// <summary>
    /// What the three NTLM messages share: the NTLMSSP signature and message type, the negotiate
    /// flags, the length/offset fields that point into the payload, and the version.
    /// </summary>
    internal abstract class NTLMMessage
    {
        /// <summary>
        /// Indexed by bit position, so entry i names flag value 1 &lt;&lt; i; the 32 entries match
        /// the 32 bits that Describe tests.
        /// </summary>
        private static readonly string[] FlagNames = {
            "NEGOTIATE_UNICODE", "NEGOTIATE_OEM", "REQUEST_TARGET", "unused (0x8)",
            "NEGOTIATE_SIGN", "NEGOTIATE_SEAL", "NEGOTIATE_DATAGRAM", "NEGOTIATE_LM_KEY",
            "unused (0x100)", "NEGOTIATE_NTLM", "unused (0x400)", "ANONYMOUS",
            "NEGOTIATE_OEM_DOMAIN_SUPPLIED", "NEGOTIATE_OEM_WORKSTATION_SUPPLIED", "unused (0x4000)", "NEGOTIATE_ALWAYS_SIGN",
            "TARGET_TYPE_DOMAIN", "TARGET_TYPE_SERVER", "unused (0x40000)", "NEGOTIATE_EXTENDED_SESSIONSECURITY",
            "NEGOTIATE_IDENTIFY", "unused (0x200000)", "REQUEST_NON_NT_SESSION_KEY", "NEGOTIATE_TARGET_INFO",
            "unused (0x1000000)", "NEGOTIATE_VERSION", "unused (0x4000000)", "unused (0x8000000)",
            "unused (0x10000000)", "NEGOTIATE_128", "NEGOTIATE_KEY_EXCH", "NEGOTIATE_56" };

        private const uint NEGOTIATE_UNICODE = 0x1;
        private const uint NEGOTIATE_VERSION = 0x02000000;

        protected byte[] arrMessage;
        protected uint uiFlags;
        protected string sVersion;

        /// <summary>
        /// Throws InvalidDataException on a wrong signature or message type.
        /// </summary>
        protected void ReadHeader(byte[] arrToken, int iType, int iFlagsOffset, int iVersionOffset)
        {
            arrMessage = arrToken;
            // Twelve bytes cover the eight-byte signature and the four-byte little-endian message
            // type that is read next.
            if (arrToken.Length < 12 || Encoding.ASCII.GetString(arrToken, 0, 8) != "NTLMSSP\0") throw new InvalidDataException("The NTLMSSP signature is missing.");
            if (BitConverter.ToUInt32(arrToken, 8) != iType) throw new InvalidDataException("This is not an NTLM Type" + iType + " message.");
            uiFlags = BitConverter.ToUInt32(arrToken, iFlagsOffset);
            sVersion = "(not present)";
            if ((uiFlags & NEGOTIATE_VERSION) != 0)
            {
                // The copy is discarded. It only makes a version block that runs past the token
                // throw before the single bytes below are indexed.
                ReadBytes(iVersionOffset, 8);
                // Major and minor are single bytes, the build is a little-endian 16-bit value, and
                // the revision is the last byte; bytes 4 to 6 are not shown. For example, 0A 00 61
                // 4A 00 00 00 0F reads 10.0.19041; NTLM revision 15.
                sVersion = string.Format("{0}.{1}.{2}; NTLM revision {3}", arrToken[iVersionOffset], arrToken[iVersionOffset + 1], BitConverter.ToUInt16(arrToken, iVersionOffset + 2), arrToken[iVersionOffset + 7]);
            }
        }

        /// <summary>
        /// Throws ArgumentException when the bytes run past the end of the token.
        /// </summary>
        protected byte[] ReadBytes(int iOffset, int iLength)
        {
            byte[] arrResult = new byte[iLength];
            Buffer.BlockCopy(arrMessage, iOffset, arrResult, 0, iLength);
            return arrResult;
        }

        /// <summary>
        /// The payload bytes named by the length and offset field at iFieldOffset.
        /// </summary>
        protected byte[] ReadField(int iFieldOffset)
        {
            // A field descriptor holds a 16-bit length, a 16-bit maximum length that is not read,
            // and a 32-bit offset from the start of the message. For example, 06 00 06 00 20 00 00
            // 00 yields the 6 bytes that start at offset 32.
            return ReadBytes((int)BitConverter.ToUInt32(arrMessage, iFieldOffset + 4), BitConverter.ToUInt16(arrMessage, iFieldOffset));
        }

        /// <summary>
        /// Strings are Unicode when the flags say NEGOTIATE_UNICODE, else in the OEM code page.
        /// </summary>
        protected string ReadString(int iFieldOffset)
        {
            return GetString(ReadField(iFieldOffset), (uiFlags & NEGOTIATE_UNICODE) != 0);
        }

        protected static string GetString(byte[] arrText, bool bUnicode)
        {
            // The OEM code page comes from the current culture, so the same bytes can decode
            // differently under other regional settings.
            return (bUnicode ? Encoding.Unicode : Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)).GetString(arrText);
        }

        protected string Describe(string sTitle, string sFields)
        {
            StringBuilder oSB = new StringBuilder();
            // arrMessage[8] is the low byte of the message type that ReadHeader has already
            // checked.
            oSB.AppendFormat("-[{0}]{1}\r\nProvider: NTLMSSP\r\nType: {2}\r\nVersion: {3}\r\nFlags: 0x{4:x8}\r\n", sTitle, new string('-', 40), arrMessage[8], sVersion, uiFlags);
            for (int i = 0; i < 32; i++)
            {
                // Flags 0x00000205 set bits 0, 2 and 9, so this lists NEGOTIATE_UNICODE,
                // REQUEST_TARGET and NEGOTIATE_NTLM, one per line.
                if ((uiFlags & (1u << i)) != 0) oSB.AppendFormat("\t{0}\r\n", FlagNames[i]);
            }
            oSB.Append(sFields);
            oSB.Append(new string('-', 60)).Append("\r\n");
            return oSB.ToString();
        }

        protected static string Hex(byte[] arrData)
        {
            return BitConverter.ToString(arrData).Replace('-', ' ');
        }
    }

    /// <summary>
    /// The NTLM negotiate message that a client sends first.
    /// </summary>
    internal sealed class Type1NTLM : NTLMMessage
    {
        private string sDomain, sWorkstation;

        public void Parse(byte[] arrToken)
        {
            // Negotiate layout: flags at 12, domain field at 16, workstation field at 24, version
            // at 32.
            ReadHeader(arrToken, 1, 12, 32);
            // The domain and workstation of a negotiate message are always OEM strings.
            sDomain = GetString(ReadField(16), false);
            sWorkstation = GetString(ReadField(24), false);
        }

        public override string ToString()
        {
            return Describe("NTLM Type1: Negotiation", string.Format("Domain: {0}\r\nWorkstation: {1}\r\n", sDomain, sWorkstation));
        }
    }

    /// <summary>
    /// The NTLM challenge message that a server answers with.
    /// </summary>
    internal sealed class Type2NTLM : NTLMMessage
    {
        private static readonly string[] AvIdNames = { "MsvAvEOL", "MsvAvNbComputerName", "MsvAvNbDomainName", "MsvAvDnsComputerName", "MsvAvDnsDomainName", "MsvAvDnsTreeName", "MsvAvFlags", "MsvAvTimestamp", "MsvAvSingleHost", "MsvAvTargetName", "MsvAvChannelBindings" };

        private string sTargetName;
        private byte[] arrChallenge;
        private readonly StringBuilder oTargetInfo = new StringBuilder();

        public void Parse(byte[] arrToken)
        {
            // Challenge layout: target name field at 12, flags at 20, the eight-byte challenge at
            // 24, target info field at 40, version at 48.
            ReadHeader(arrToken, 2, 20, 48);
            sTargetName = ReadString(12);
            arrChallenge = ReadBytes(24, 8);
            byte[] arrInfo = ReadField(40);
            // Each pair is an id, a length and the value; MsvAvEOL ends the list.
            for (int i = 0; i + 4 <= arrInfo.Length;)
            {
                int iId = BitConverter.ToUInt16(arrInfo, i);
                int iLength = BitConverter.ToUInt16(arrInfo, i + 2);
                // An id of 0 ends the list even when bytes remain. A list without it stops once
                // fewer than four bytes are left.
                if (iId == 0) break;
                byte[] arrValue = new byte[iLength];
                Buffer.BlockCopy(arrInfo, i + 4, arrValue, 0, iLength);
                // For example, the pair 02 00 0C 00 followed by 12 value bytes is
                // MsvAvNbDomainName, six UTF-16 characters, and moves i on by 16.
                i += 4 + iLength;

                string sValue;
                // Id 6 is a 32-bit flag word, id 7 a FILETIME shown as UTC, ids 1 to 5 and 9 are
                // UTF-16 names, and any other id is shown as hex.
                if (iId == 6) sValue = string.Format("0x{0:x8}", BitConverter.ToUInt32(arrValue, 0));
                else if (iId == 7) sValue = DateTime.FromFileTimeUtc(BitConverter.ToInt64(arrValue, 0)).ToString("u");
                else if (iId <= 5 || iId == 9) sValue = Encoding.Unicode.GetString(arrValue);
                else sValue = Hex(arrValue);
                oTargetInfo.AppendFormat("\t{0}: {1}\r\n", (iId < AvIdNames.Length) ? AvIdNames[iId] : "AvId " + iId, sValue);
            }
        }

        public override string ToString()
        {
            return Describe("NTLM Type2: Challenge", string.Format("Target Name: {0}\r\nServer Challenge: {1}\r\nTarget Info:\r\n{2}", sTargetName, Hex(arrChallenge), oTargetInfo));
        }
    }

    /// <summary>
    /// The NTLM authenticate message that a client sends in reply to the challenge.
    /// </summary>
    internal sealed class Type3NTLM : NTLMMessage
    {
        private byte[] arrLMResponse, arrNTResponse, arrSessionKey;
        private string sDomain, sUser, sHost;

        public void Parse(byte[] arrToken)
        {
            // Authenticate layout: LM and NT response fields at 12 and 20; domain, user and host
            // at 28, 36 and 44; session key field at 52; flags at 60; version at 64. Unlike in
            // Type1, these strings follow the NEGOTIATE_UNICODE flag.
            ReadHeader(arrToken, 3, 60, 64);
            arrLMResponse = ReadField(12);
            arrNTResponse = ReadField(20);
            sDomain = ReadString(28);
            sUser = ReadString(36);
            sHost = ReadString(44);
            arrSessionKey = ReadField(52);
        }

        public override string ToString()
        {
            return Describe("NTLM Type3: Authentication", string.Format(
                "Domain: {0}\r\nUser: {1}\r\nHost: {2}\r\nLM Response: {3} bytes\r\n{4}NT Response: {5} bytes\r\n{6}Session Key: {7}\r\n",
                sDomain, sUser, sHost, arrLMResponse.Length, Utilities.ByteArrayToHexView(arrLMResponse, 16, arrLMResponse.Length),
                arrNTResponse.Length, Utilities.ByteArrayToHexView(arrNTResponse, 16, arrNTResponse.Length), Hex(arrSessionKey)));
        }
    }
}
