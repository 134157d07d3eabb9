/*
 * Checks the hex view tabs. The request tab shows serialized headers followed by the body, with
 * BodyOffset marking the split. The response tab can hide headers and remembers that choice in a
 * preference. An unlocked tab returns edited bytes split back into headers and body. The last test
 * covers WebSocket messages and the response tab's content-type score.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Be.Windows.Forms;
using Fiddler;
using Standard;
using Xunit;

namespace Tests
{
    public class HexViewTests
    {
        private static HexBoxView View(TabPage oPage)
        {
            // The first control is the Loading label that the view replaces.
            return (HexBoxView)oPage.Controls[1];
        }

        [Fact]
        public void RequestTabShowsHeadersThenBody()
        {
            Session oSession = Host.Request("Content-Length: 4\r\n", "body");
            HexBoxView oView = View(Host.Show(new HexRequestViewer(), oSession));
            byte[] arrHeaders = oSession.oRequest.headers.ToByteArray(true, true, true);
            // BodyOffset equals the serialized header length, so the body starts right after the
            // blank line that ends the headers.
            Assert.Equal(arrHeaders.Length, oView.hexViewer.BodyOffset);
            Assert.Equal(Utilities.JoinByteArrays(arrHeaders, Encoding.ASCII.GetBytes("body")), oView.hexViewer.GetAllBytes());
            // A read-only tab gets a StaticByteProvider, and its status bar reads Readonly.
            Assert.IsType<StaticByteProvider>(oView.hexViewer.ByteProvider);
            Assert.Equal("Readonly", oView.sbpInsertMode.Text);
        }

        [Fact]
        public void ResponseTabHidesHeadersAndKeepsTheChoice()
        {
            const string sPref = "fiddler.inspectors.ResponseHexView.ShowHeaders";
            try
            {
                HexBoxView oView = View(Host.Show(new HexResponseViewer(), Host.Response("", "body")));
                Assert.True(oView.tsmiShowHeaders.Checked);
                oView.tsmiShowHeaders.Checked = false;
                Assert.Equal(0, oView.hexViewer.BodyOffset);
                Assert.Equal("body", Encoding.ASCII.GetString(oView.hexViewer.GetAllBytes()));
                // Unchecking Show Headers drops them from the view at once and writes false to the
                // preference. The finally block restores true so that other tests start from the
                // default.
                Assert.False(FiddlerApplication.Prefs.GetBoolPref(sPref, true));

                oView = View(Host.Show(new HexResponseViewer(), Host.Response("", "next")));
                Assert.False(oView.tsmiShowHeaders.Checked);
                Assert.Equal("next", Encoding.ASCII.GetString(oView.hexViewer.GetAllBytes()));
            }
            finally
            {
                FiddlerApplication.Prefs.SetBoolPref(sPref, true);
            }
        }

        [Fact]
        public void UnlockedEditsComeBackSplit()
        {
            HexRequestViewer oTab = new HexRequestViewer();
            HexBoxView oView = View(Host.Show(oTab, Host.Request("", "body", true)));
            Assert.Equal("Overwrite", oView.sbpInsertMode.Text);
            // An editable tab starts in Overwrite mode with Show Headers disabled, since headers
            // and body must both be present to be split back apart.
            Assert.False(oView.tsmiShowHeaders.Enabled);
            oView.hexViewer.InsertActive = true;
            Assert.Equal("Insert", oView.sbpInsertMode.Text);

            IByteProvider oBytes = oView.hexViewer.ByteProvider;
            long iBody = oView.hexViewer.BodyOffset;
            Assert.False(oTab.bDirty);
            // Writing at BodyOffset overwrites the body's first byte, turning body into Body.
            oBytes.WriteByte(iBody, (byte)'B');
            int iHost = Encoding.ASCII.GetString(oBytes.GetAllBytes()).IndexOf("www.");
            // Inserting four bytes inside the headers moves BodyOffset forward by four, so the
            // body still splits at the right place.
            oBytes.InsertBytes(iHost, Encoding.ASCII.GetBytes("new."));
            Assert.Equal(iBody + 4, oView.hexViewer.BodyOffset);
            Assert.True(oTab.bDirty);

            // Reading body and headers splits the edited bytes at BodyOffset, and after both reads
            // the dirty flag is clear again.
            Assert.Equal("Body", Encoding.ASCII.GetString(oTab.body));
            Assert.Equal("new.www.example.com", oTab.headers["Host"]);
            Assert.False(oTab.bDirty);
        }

        [Fact]
        public void ResponseTabShowsWebSocketMessagesAndScoresOctetStream()
        {
            HexResponseViewer oTab = new HexResponseViewer();
            TabPage oPage = Host.Show(oTab, Host.Response("", "body"));
            // A WebSocket message replaces the session bytes with its raw payload and no header
            // part, so BodyOffset is zero.
            oTab.AssignMessage(new WebSocketMessage(new byte[] { 0x81, 0x00, 0xFF }));
            Assert.Equal(new byte[] { 0x81, 0x00, 0xFF }, View(oPage).hexViewer.GetAllBytes());
            Assert.Equal(0, View(oPage).hexViewer.BodyOffset);

            // An octet-stream response scores 50, while text/html scores 0.
            Assert.Equal(50, oTab.ScoreForSession(Host.Response("Content-Type: application/octet-stream\r\n", "x")));
            Assert.Equal(0, oTab.ScoreForSession(Host.Response("Content-Type: text/html\r\n", "x")));
        }
    }
}
