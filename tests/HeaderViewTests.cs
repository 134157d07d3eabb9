/*
 * Exercises the request and response header views: how headers are grouped into a tree, which
 * nodes are coloured critical, and how label and start-line edits are accepted or refused on an
 * unlocked tab. Helpers pull the view off the tab page and flatten its tree into a compact string.
 * Other helpers drive edits through the same handlers the UI would run, so each test can read back
 * the tab's headers and dirty flag.
 */
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Fiddler;
using Standard;
using Xunit;

namespace Tests
{
    public class HeaderViewTests
    {
        private static HeaderView View(TabPage oPage)
        {
            return (HeaderView)oPage.Controls[0];
        }

        private static string Tree(HeaderView oView)
        {
            // Renders each group as Name[child,child(grandchild,...)], joined by |. Only three
            // levels are shown, so deeper nodes such as split cookie sub-pairs need a separate
            // check.
            return string.Join("|", oView.tvHeaders.Nodes.Cast<TreeNode>().Select(g => g.Text + "[" + string.Join(",", g.Nodes.Cast<TreeNode>().Select(n => n.Text + (n.Nodes.Count > 0 ? "(" + string.Join(",", n.Nodes.Cast<TreeNode>().Select(c => c.Text)) + ")" : ""))) + "]"));
        }

        /// <summary>
        /// Begins a label edit on the node and hands its end, with the new label, to the view's
        /// AfterLabelEdit handler.
        /// </summary>
        private static NodeLabelEditEventArgs EditLabel(HeaderView oView, TreeNode oNode, string sLabel)
        {
            // The tree's control is created first so that BeginEdit works on a control that was
            // never shown. The returned args let the caller see whether the handler set CancelEdit
            // to refuse the label.
            oView.tvHeaders.CreateControl();
            oNode.BeginEdit();
            NodeLabelEditEventArgs e = new NodeLabelEditEventArgs(oNode, sLabel);
            typeof(HeaderView).GetMethod("tvHeaders_AfterLabelEdit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oView, new object[] { oView.tvHeaders, e });
            return e;
        }

        /// <summary>
        /// Types the start line key by key, then validates the box as focus leaving it would.
        /// </summary>
        private static void EditHeadline(HeaderView oView, string sLine)
        {
            // Assigning each growing prefix changes the text once per character, as typing would.
            // OnValidating is protected on Control, hence the reflection call.
            for (int i = 1; i <= sLine.Length; i++) oView.txtHeadline.Text = sLine.Substring(0, i);
            typeof(Control).GetMethod("OnValidating", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oView.txtHeadline, new object[] { new CancelEventArgs() });
        }

        [Fact]
        public void RequestTabGroupsHeadersAndCookies()
        {
            // The Host header and the start line come from the request helper, not from this
            // header list. That is why Host lands in Transport and the headline reads GET
            // /page?q=1.
            HeaderView oView = View(Host.Show(new RequestHeaderView(), Host.Request("Accept: */*\r\nCookie: a=1; s=x=1&y=2\r\nAuthorization: Basic Zm9v\r\nContent-Type: text/plain\r\nX-Custom: 1\r\nSec-Fetch-Mode: cors\r\n")));
            Assert.Equal("Request Headers", oView.lblTitle.Text);
            Assert.Equal("GET /page?q=1 HTTP/1.1", oView.txtHeadline.Text);
            Assert.Equal("Client[Accept: */*]|Cookies[Cookie(a=1,s)]|Entity[Content-Type: text/plain]|Miscellaneous[X-Custom: 1]|Transport[Host: www.example.com]|Security[Authorization: Basic Zm9v,Sec-Fetch-Mode: cors]", Tree(oView));
            // Nodes[1] is Cookies, its Nodes[0] is the Cookie header, and Nodes[1] below that is
            // the s pair, whose value was split on &.
            Assert.Equal("x=1,y=2", string.Join(",", oView.tvHeaders.Nodes[1].Nodes[0].Nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text)));
        }

        [Fact]
        public void ResponseTabGroupsHeadersAndMarksCriticalOnes()
        {
            HeaderView oView = View(Host.Show(new ResponseHeaderView(), Host.Response("Location: /next\r\nCache-Control: no-cache\r\nSet-Cookie: a=1\r\nWWW-Authenticate: Basic\r\nContent-Length: 0\r\nX-Frame-Options: DENY\r\nServer: s\r\n", "", "302 Found")));
            Assert.Equal("HTTP/1.1 302 Found", oView.txtHeadline.Text);
            Assert.Equal("Cache[Cache-Control: no-cache]|Cookies / Login[Set-Cookie: a=1,WWW-Authenticate: Basic]|Entity[Content-Length: 0]|Miscellaneous[Server: s]|Security[X-Frame-Options: DENY]|Transport[Location: /next]", Tree(oView));
            // Nodes[5] is Transport, whose Location header is critical on a 302. WWW-Authenticate
            // under Cookies / Login is not critical there. On a 401 it becomes critical, and it
            // sits in the only group.
            Assert.Equal(oView.colorCriticalHeader, oView.tvHeaders.Nodes[5].Nodes[0].ForeColor);
            Assert.NotEqual(oView.colorCriticalHeader, oView.tvHeaders.Nodes[1].Nodes[1].ForeColor);

            oView = View(Host.Show(new ResponseHeaderView(), Host.Response("WWW-Authenticate: Basic\r\n", "", "401 Unauthorized")));
            Assert.Equal(oView.colorCriticalHeader, oView.tvHeaders.Nodes[0].Nodes[0].ForeColor);
        }

        [Fact]
        public void UnlockedEditsComeBackFromHeaders()
        {
            RequestHeaderView oTab = new RequestHeaderView();
            // The third argument yields an editable tab. When unlocked, the Cookie header appears
            // as one plain node instead of being split into pairs.
            HeaderView oView = View(Host.Show(oTab, Host.Request("Accept: */*\r\nCookie: a=1\r\n", "x", true)));
            Assert.False(oTab.bReadOnly);
            Assert.Equal("Cookies[Cookie: a=1]", Tree(oView).Split('|')[1]);

            Assert.False(EditLabel(oView, oView.tvHeaders.Nodes[0].Nodes[0], "Accept: text/html").CancelEdit);
            EditHeadline(oView, "POST /new HTTP/1.0");
            Assert.True(oTab.bDirty);
            HTTPRequestHeaders oHeaders = oTab.headers;
            // The serialized headers keep their order, carry the edited Accept value and the new
            // start line, and keep the Host header that was never touched.
            Assert.Equal("POST /new HTTP/1.0\r\nHost: www.example.com\r\nAccept: text/html\r\nCookie: a=1\r\n\r\n", CONFIG.oHeaderEncoding.GetString(oHeaders.ToByteArray(true, true, true)));

            ResponseHeaderView oResponseTab = new ResponseHeaderView();
            oView = View(Host.Show(oResponseTab, Host.Response("Server: s\r\n", "", "200 OK")));
            // The tab is unlocked only after being shown, so the headline edit below is the only
            // change that can set bDirty.
            oResponseTab.bReadOnly = false;
            Assert.False(oResponseTab.bDirty);
            EditHeadline(oView, "HTTP/1.0 404 Not Found");
            Assert.True(oResponseTab.bDirty);
            Assert.Equal(404, oResponseTab.headers.HTTPResponseCode);
        }

        [Fact]
        public void LabelWithoutColonAndStartLineThatDoesNotParseAreRefused()
        {
            RequestHeaderView oTab = new RequestHeaderView();
            HeaderView oView = View(Host.Show(oTab, Host.Request("Accept: */*\r\n", "", true)));
            // A label without a colon is refused through CancelEdit, and a start line with too
            // many parts fails validation. Neither marks the tab dirty or changes the headers.
            Assert.True(EditLabel(oView, oView.tvHeaders.Nodes[0].Nodes[0], "Accept text/html").CancelEdit);
            EditHeadline(oView, "GET /a b c");
            Assert.False(oTab.bDirty);
            Assert.Equal("*/*", oTab.headers["Accept"]);
            Assert.Equal("GET /page?q=1 HTTP/1.1", oTab.headers.HTTPMethod + " " + oTab.headers.RequestPath + " " + oTab.headers.HTTPVersion);
        }
    }
}
