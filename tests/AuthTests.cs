/*
 * Checks the text that the Authorization and WWW-Authenticate analyzers produce. It covers decoded
 * Basic credentials, parsed NTLM Type 1, 2 and 3 messages, and the messages shown for malformed,
 * undecodable or Kerberos-looking tokens. Token builds raw NTLM bytes by hand. Reply and Challenge
 * put a header into a request or a 401 response, show it through Host, and return the tab text
 * with \n line ends for exact or substring asserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Standard;
using Xunit;

namespace Tests
{
    public class AuthTests
    {
        /// <summary>
        /// Flag bits are OR-ed into a token's flags field. For example, OEM | NTLM | VERSION gives
        /// 0x02000202, the value the Negotiate test expects to see printed.
        /// </summary>
        private const uint UNICODE = 0x1, OEM = 0x2, NTLM = 0x200, VERSION = 0x02000000;

        /// <summary>
        /// An NTLM message of the given type: the fixed part of iSize bytes, the flags, and each
        /// field's bytes in the payload after it, pointed at from the field's offset.
        /// </summary>
        private static byte[] Token(int iType, int iSize, int iFlagsAt, uint uiFlags, params (int iAt, byte[] arrData)[] fields)
        {
            // The fixed part starts zero-filled, so any field or version slot that is not written
            // reads as zero and can be overwritten afterwards.
            byte[] arrHead = new byte[iSize];
            List<byte> oPayload = new List<byte>();
            Encoding.ASCII.GetBytes("NTLMSSP\0").CopyTo(arrHead, 0);
            BitConverter.GetBytes(iType).CopyTo(arrHead, 8);
            BitConverter.GetBytes(uiFlags).CopyTo(arrHead, iFlagsAt);
            foreach (var f in fields)
            {
                // Each field descriptor holds its length twice, as a 16-bit length and a 16-bit
                // maximum length, followed by a 32-bit offset.
                BitConverter.GetBytes((ushort)f.arrData.Length).CopyTo(arrHead, f.iAt);
                BitConverter.GetBytes((ushort)f.arrData.Length).CopyTo(arrHead, f.iAt + 2);
                // Payloads are appended in argument order, so each offset is iSize plus the bytes
                // already added. In the Authenticate test, LM lands at 72, NT at 96 and the domain
                // at 136.
                BitConverter.GetBytes(iSize + oPayload.Count).CopyTo(arrHead, f.iAt + 4);
                oPayload.AddRange(f.arrData);
            }
            return arrHead.Concat(oPayload).ToArray();
        }

        private static string Reply(string sAuthorization)
        {
            return Host.Text(new AuthReplyAnalyzer(), Host.Request("Authorization: " + sAuthorization + "\r\n"));
        }

        private static string Challenge(string sAuthenticate)
        {
            return Host.Text(new AuthChallengeAnalyzer(), Host.Response("WWW-Authenticate: " + sAuthenticate + "\r\n", "", "401 Unauthorized"));
        }

        [Fact]
        public void RequestTabDecodesBasic()
        {
            Assert.Equal("No Proxy-Authorization Header is present.\n\nAuthorization Header is present: Basic dXNlcjpzZWNyZXQ=\nDecoded Username:Password= user:secret\n\n", Reply("Basic dXNlcjpzZWNyZXQ="));
        }

        [Fact]
        public void RequestTabReadsNtlmNegotiate()
        {
            byte[] arrToken = Token(1, 40, 12, OEM | NTLM | VERSION, (16, Encoding.ASCII.GetBytes("CORP")), (24, Encoding.ASCII.GetBytes("WS1")));
            // Fills the 8 version bytes at 32: major 10, minor 0, build 0x61 0x4A read
            // little-endian as 0x4A61 = 19041, three zero bytes, then revision 15.
            new byte[] { 10, 0, 0x61, 0x4A, 0, 0, 0, 15 }.CopyTo(arrToken, 32);
            string s = Reply("NTLM " + Convert.ToBase64String(arrToken));
            Assert.Contains("-[NTLM Type1: Negotiation]", s);
            Assert.Contains("Version: 10.0.19041; NTLM revision 15\nFlags: 0x02000202\n\tNEGOTIATE_OEM\n\tNEGOTIATE_NTLM\n\tNEGOTIATE_VERSION\nDomain: CORP\nWorkstation: WS1\n", s);
        }

        [Fact]
        public void RequestTabReadsNtlmAuthenticate()
        {
            // Builds a Type 3 message with a 72-byte fixed part and flags at 60. The fields are LM
            // (12), NT (20), domain (28), user (36), host (44) and session key (52). The VERSION
            // bit is not set.
            byte[] arrToken = Token(3, 72, 60, UNICODE | NTLM, (12, new byte[24]), (20, Enumerable.Range(0, 40).Select(i => (byte)i).ToArray()),
                (28, Encoding.Unicode.GetBytes("CORP")), (36, Encoding.Unicode.GetBytes("alice")), (44, Encoding.Unicode.GetBytes("WS1")), (52, new byte[] { 0xAB, 0xCD }));
            string s = Reply("Negotiate " + Convert.ToBase64String(arrToken));
            Assert.Contains("-[NTLM Type3: Authentication]", s);
            Assert.Contains("Version: (not present)\nFlags: 0x00000201\n\tNEGOTIATE_UNICODE\n\tNEGOTIATE_NTLM\nDomain: CORP\nUser: alice\nHost: WS1\nLM Response: 24 bytes\n", s);
            Assert.Contains("NT Response: 40 bytes\n00 01 02 03", s);
            Assert.Contains("Session Key: AB CD\n", s);
        }

        [Fact]
        public void RequestTabRefusesMalformedTokens()
        {
            const string sBad = "Response to Challenge doesn't appear to be well formed.";
            // A field that points past the end of the token.
            byte[] arrToken = Token(3, 72, 60, UNICODE, (36, Encoding.Unicode.GetBytes("alice")));
            // Rewrites the user field's length to 200, although the whole token is only 82 bytes,
            // so the field runs past the end.
            BitConverter.GetBytes((ushort)200).CopyTo(arrToken, 36);
            Assert.Contains(sBad, Reply("NTLM " + Convert.ToBase64String(arrToken)));
            // A Type 2 message sent in a request is also expected to be reported as not well
            // formed.
            Assert.Contains(sBad, Reply("NTLM " + Convert.ToBase64String(Token(2, 56, 20, UNICODE))));
            // '!' is not a base64 character, so the header text is expected to be echoed back with
            // a decode failure.
            Assert.Contains("Authorization Header is present, but embedded data cannot be decoded.\nNTLM TlRMTVNT!!", Reply("NTLM TlRMTVNT!!"));
            Assert.Contains("Authorization Header (Negotiate) appears to contain a Kerberos ticket:\n60 82 ", Reply("Negotiate YIIBAAAA"));
        }

        [Fact]
        public void ResponseTabReadsNtlmChallenge()
        {
            // Target info is a list of id/length/value pairs: id 2 holds the UTF-16 name, id 7
            // holds an 8-byte FILETIME, and four zero bytes end the list.
            byte[] arrInfo = new byte[] { 2, 0, 8, 0 }.Concat(Encoding.Unicode.GetBytes("CORP"))
                .Concat(new byte[] { 7, 0, 8, 0 }).Concat(BitConverter.GetBytes(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToFileTimeUtc()))
                .Concat(new byte[] { 0, 0, 0, 0 }).ToArray();
            // Builds a Type 2 message with a 56-byte fixed part, flags at 20, the target name
            // field at 12 and the target info field at 40. The 8-byte server challenge is written
            // at 24 on the next line.
            byte[] arrToken = Token(2, 56, 20, UNICODE | NTLM, (12, Encoding.Unicode.GetBytes("CORP")), (40, arrInfo));
            new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }.CopyTo(arrToken, 24);
            string s = Challenge("NTLM " + Convert.ToBase64String(arrToken));
            // The hex dump is expected to start with the signature's first bytes, 4E 54 4C 4D.
            Assert.StartsWith("No Proxy-Authenticate Header is present.\n\nWWW-Authenticate Header is present: NTLM\n4E 54 4C 4D", s);
            Assert.Contains("-[NTLM Type2: Challenge]", s);
            Assert.Contains("Target Name: CORP\nServer Challenge: 01 02 03 04 05 06 07 08\nTarget Info:\n\tMsvAvNbDomainName: CORP\n\tMsvAvTimestamp: 2026-01-02 03:04:05Z\n", s);
        }

        [Fact]
        public void ResponseTabErrorPaths()
        {
            // A Type 1 message in a response is expected to be reported as a malformed challenge.
            Assert.Contains("Challenge doesn't appear to be well formed.", Challenge("NTLM " + Convert.ToBase64String(Token(1, 40, 12, OEM))));
            Assert.Contains("WWW-Authenticate Header (Negotiate) appears to be a Kerberos reply:\n60 82 ", Challenge("Negotiate YIIBAAAA"));
            Assert.Contains("WWW-Authenticate Header is present, but embedded data cannot be decoded.", Challenge("NTLM TlRMTVNT!!"));
            Assert.Contains("WWW-Authenticate Header is present: Basic realm=\"x\"\n", Challenge("Basic realm=\"x\""));
            // With no auth headers at all, the tab is expected to report both headers as absent.
            Assert.Equal("No Proxy-Authenticate Header is present.\n\nNo WWW-Authenticate Header is present.\n\n", Host.Text(new AuthChallengeAnalyzer(), Host.Response("")));
        }
    }
}
