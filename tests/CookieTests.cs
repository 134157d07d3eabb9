/*
 * Checks the request and response cookie tabs. On the request side it covers byte counts and pair
 * splitting for each cookie header. On the response side it covers the Set-Cookie listing, the P3P
 * compact-policy explanation, the background colour for each P3P state and the underscore-hostname
 * warning.
 */
using System.Drawing;
using Fiddler;
using Standard;
using Xunit;

namespace Tests
{
    public class CookieTests
    {
        [Fact]
        public void RequestTabListsEachCookieHeaderAndSplitsPairs()
        {
            string s = Host.Text(new RequestCookieAnalyzer(), Host.Request("Cookie: a=1; s=x=1&y=2&&\r\nCookie2: $Version=1\r\nOrigin-Cookie: o=2\r\n"));
            // The 16 bytes are the length of the Cookie value a=1; s=x=1&y=2&&. Pairs are
            // tab-indented, and a value holding & pairs is split one level deeper, with the empty
            // pieces from && dropped. Cookie2 and Origin-Cookie values are printed without that
            // splitting.
            Assert.Contains("Request sent 16 bytes of Cookie data:\n\n\ta=1\n\ts=\n\t\tx=1\n\t\ty=2\n", s);
            Assert.Contains("Request sent 10 bytes of Cookie2 data:\n\n$Version=1\n", s);
            Assert.Contains("Request sent 3 bytes of Origin-Cookie data:\n\no=2\n", s);
            Assert.Equal("This request did not send any cookie data.\n", Host.Text(new RequestCookieAnalyzer(), Host.Request("")));
        }

        [Fact]
        public void ResponseTabExplainsSetCookieAndP3P()
        {
            var oTab = new ResponseCookieAnalyzer();
            var oPage = Host.Show(oTab, Host.Response("Set-Cookie: id=7; Path=/\r\nP3P: CP=\"NOI DSP PSAa\"\r\n"));
            // The analysis box text uses CRLF line breaks, so they are normalised to \n before
            // matching. The 12 bytes are the length of id=7; Path=/.
            string s = Host.Analysis(oPage).Text.Replace("\r\n", "\n");
            Assert.Contains("Response sent 12 bytes of Cookie data:\n\tSet-Cookie: id=7; Path=/\n", s);
            Assert.Contains("P3P Header is present:\n\tCP=\"NOI DSP PSAa\"", s);
            Assert.Contains("PSAa\nInformation may be used to create or build a record", s);
            Assert.Equal(CONFIG.colorDisabledEdit, Host.Analysis(oPage).BackColor);
            Assert.StartsWith("This response did not set any cookies.\nThis response did not contain a P3P Header.", Host.Text(new ResponseCookieAnalyzer(), Host.Response("")));
        }

        [Theory]
        [InlineData("Set-Cookie: a=1\r\n", "LightYellow", "This response did not contain a P3P Header.")]
        [InlineData("P3P: CP=NOI\r\n", "Red", "!ERROR! P3P Compact Policy string is not properly quoted.")]
        [InlineData("P3P: CP=\"NOI XYZ\"\r\n", "Red", "XYZ\n****** WARNING: Unrecognized P3P token")]
        [InlineData("P3P: CP=\"PHY SAM\"\r\n", "Yellow", "Category: [PHY ] + Purpose/Recipient: [SAM ]")]
        public void ResponseTabColoursEachP3PState(string sHeaders, string sColor, string sExpected)
        {
            var oPage = Host.Show(new ResponseCookieAnalyzer(), Host.Response(sHeaders));
            Assert.Contains(sExpected, Host.Analysis(oPage).Text.Replace("\r\n", "\n"));
            // Colours are compared by ARGB value because a named Color and the control's colour
            // need not be equal under Color equality, even when they show the same shade.
            Assert.Equal(Color.FromName(sColor).ToArgb(), Host.Analysis(oPage).BackColor.ToArgb());
        }

        [Fact]
        public void ResponseTabWarnsOfUnderscoreHostnameOnlyForSetCookie()
        {
            const string sWarning = "!! WARNING !!: Server hostname contains an underscore";
            // The underscore warning leads the report when Set-Cookie is present, even with a port
            // on the Host. A response with only Set-Cookie2 gets no warning.
            Session oSession = Host.Session("GET / HTTP/1.1\r\nHost: my_host.example:8080\r\n\r\n", "HTTP/1.1 200 OK\r\nSet-Cookie: a=1\r\n\r\n");
            Assert.StartsWith(sWarning, Host.Text(new ResponseCookieAnalyzer(), oSession));
            oSession = Host.Session("GET / HTTP/1.1\r\nHost: my_host.example\r\n\r\n", "HTTP/1.1 200 OK\r\nSet-Cookie2: a=1\r\n\r\n");
            Assert.DoesNotContain(sWarning, Host.Text(new ResponseCookieAnalyzer(), oSession));
        }
    }
}
