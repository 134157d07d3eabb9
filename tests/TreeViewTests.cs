/*
 * Checks the JSON and XML tree tabs by flattening their trees to indented text. The JSON cases
 * come from chunked, gzip, BSON and WebSocket sources, and invalid JSON must clear the tree. The
 * XML cases cover attributes, truncated long text and parse errors. A final test checks the
 * content-type scores that pick these tabs.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Fiddler;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Standard;
using Xunit;

namespace Tests
{
    public class TreeViewTests
    {
        /// <summary>
        /// Each node's text, its children indented under it.
        /// </summary>
        private static string Tree(TreeView oTree)
        {
            // Each level adds one space of indent and every node ends with \n, so the expected
            // strings below read as outlines.
            StringBuilder oSB = new StringBuilder();
            void Add(TreeNodeCollection oNodes, string sIndent)
            {
                foreach (TreeNode oNode in oNodes)
                {
                    oSB.Append(sIndent).Append(oNode.Text).Append('\n');
                    Add(oNode.Nodes, sIndent + " ");
                }
            }
            Add(oTree.Nodes, "");
            return oSB.ToString();
        }

        private static TreeView JSONTree(TabPage oPage)
        {
            return ((JSONView)oPage.Controls[0]).tvJSON;
        }

        private static byte[] Gzip(string sText)
        {
            MemoryStream oOut = new MemoryStream();
            // Disposing the GZipStream writes the gzip trailer before ToArray is called.
            // MemoryStream.ToArray still works after the stream has been closed.
            using (GZipStream oZip = new GZipStream(oOut, CompressionMode.Compress)) oZip.Write(Encoding.UTF8.GetBytes(sText), 0, sText.Length);
            return oOut.ToArray();
        }

        [Fact]
        public void JsonRequestTabShowsObjectsArraysAndScalars()
        {
            // The chunk sizes are hex: 1c is 28, the length of the first JSON fragment, then 8 and
            // 1, with 0 ending the body, so the tab must de-chunk before parsing. In the tree,
            // object members holding scalars show as name=value and array items as bare values. An
            // anonymous object shows as {}, and the empty array d shows as a childless node.
            TabPage oPage = Host.Show(new JSONRequestViewer(), Host.Request("Transfer-Encoding: chunked\r\n", "1c\r\n{\"a\":[1,\"x\",{\"b\":null}],\"c\":\r\n8\r\n{\"d\":[]}\r\n1\r\n}\r\n0\r\n\r\n"));
            Assert.Equal("JSON\n a\n  1\n  x\n  {}\n   b=null\n c\n  d\n", Tree(JSONTree(oPage)));

            JSONRequestViewer oTab = new JSONRequestViewer();
            oPage = Host.Show(oTab, Host.Request("", "[true, 2.5]"));
            Assert.Equal("JSON\n true\n 2.5\n", Tree(JSONTree(oPage)));
            // Assigning a session whose body is not valid JSON leaves the tree empty instead of
            // keeping the previous one.
            oTab.AssignSession(Host.Request("", "{\"a\": oops}"));
            Assert.Empty(JSONTree(oPage).Nodes);
        }

        [Fact]
        public void JsonResponseTabDecodesGzipBsonAndWebSocketMessages()
        {
            JSONResponseViewer oTab = new JSONResponseViewer();
            // The 32000 trailing spaces make a long body that still parses to a single member.
            TabPage oPage = Host.Show(oTab, Host.Response("Content-Type: application/json\r\n", "{\"long\":1}" + new string(' ', 32000)));
            Assert.Equal("JSON\n long=1\n", Tree(JSONTree(oPage)));
            // Setting headers and then body re-renders the page. The gzip Content-Encoding in
            // these headers is what lets the compressed body assigned next be read.
            oTab.headers = Parser.ParseResponse("HTTP/1.1 200 OK\r\nContent-Encoding: gzip\r\nContent-Type: application/json");
            oTab.body = Gzip("{\"zipped\":1}");
            Assert.Equal("JSON\n zipped=1\n", Tree(JSONTree(oPage)));

            MemoryStream oBSON = new MemoryStream();
            using (BsonDataWriter oWriter = new BsonDataWriter(oBSON)) JObject.Parse("{\"n\":\"bson\",\"l\":[1]}").WriteTo(oWriter);
            // With application/bson the body is read as BSON, written here by BsonDataWriter from
            // parsed JSON.
            oTab.headers = Parser.ParseResponse("HTTP/1.1 200 OK\r\nContent-Type: application/bson");
            oTab.body = oBSON.ToArray();
            Assert.Equal("JSON\n n=bson\n l\n  1\n", Tree(JSONTree(oPage)));

            // WebSocket messages carry no headers, so gzip, zlib-wrapped deflate and plain UTF-8
            // payloads are each recognised from the bytes alone.
            oTab.AssignMessage(new WebSocketMessage(Gzip("{\"ws\":true}")));
            Assert.Equal("JSON\n ws=true\n", Tree(JSONTree(oPage)));
            // {"zlib":1} deflated in its zlib form.
            oTab.AssignMessage(new WebSocketMessage(new byte[] { 0x78, 0x9C, 0xAB, 0x56, 0xAA, 0xCA, 0xC9, 0x4C, 0x52, 0xB2, 0x32, 0xAC, 0x05, 0x00, 0x13, 0x43, 0x03, 0x59 }));
            Assert.Equal("JSON\n zlib=1\n", Tree(JSONTree(oPage)));
            oTab.AssignMessage(new WebSocketMessage(Encoding.UTF8.GetBytes("{\"plain\":1}")));
            Assert.Equal("JSON\n plain=1\n", Tree(JSONTree(oPage)));
        }

        [Fact]
        public void XmlTabsShowAttributesErrorsAndWholeLongText()
        {
            string sLong = new string('v', 300);
            TabPage oPage = Host.Show(new XMLRequestViewer(), Host.Request("Content-Type: text/xml\r\n", "<r id=\"1\"><item k=\"v\" n=\"2\">" + sLong + "</item><e/></r>"));
            TreeView oTree = ((XMLView)oPage.Controls[0]).tvXML;
            // Long text is cut to 258 characters plus an ellipsis in the node text, while
            // GetTreeNodeFullText returns all 300. Attributes follow the element name in brackets,
            // and an empty element shows as <e />.
            Assert.Equal("r [ id=1 ]\n item [ k=v n=2 ]\n  " + sLong.Substring(0, 258) + "\u2026\n <e />\n", Tree(oTree));
            Assert.Equal(sLong, CommonMethods.GetTreeNodeFullText(oTree.Nodes[0].Nodes[0].Nodes[0]));

            oPage = Host.Show(new XMLResponseViewer(), Host.Response("Content-Type: text/xml\r\n", "<r><open></r>"));
            XMLView oView = (XMLView)oPage.Controls[0];
            // Malformed XML leaves the tree empty and puts a non-empty message in the label inside
            // the view's panel.
            Assert.Empty(oView.tvXML.Nodes);
            Assert.NotEqual("", oView.Controls.OfType<Panel>().Single().Controls.OfType<Label>().Single().Text);
        }

        [Fact]
        public void ContentTypeScores()
        {
            // JSON, JavaScript, BSON and SOAP XML types score 55. Both text/html and upper-case
            // TEXT/XML on the XML request tab score -1.
            Assert.Equal(55, new JSONRequestViewer().ScoreForContentType("application/json"));
            Assert.Equal(55, new JSONResponseViewer().ScoreForContentType("text/javascript"));
            Assert.Equal(55, new JSONResponseViewer().ScoreForContentType("application/bson"));
            Assert.Equal(-1, new JSONResponseViewer().ScoreForContentType("text/html"));
            Assert.Equal(55, new XMLResponseViewer().ScoreForContentType("application/soap+xml"));
            Assert.Equal(-1, new XMLRequestViewer().ScoreForContentType("TEXT/XML"));
        }
    }
}
