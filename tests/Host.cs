using System.Linq;
using System.Text;
using System.Windows.Forms;
using Fiddler;
using Standard;
using Xunit;

// The inspectors share the host's static preference store and one X display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Joins inspectors to sessions the way the example does.
    /// </summary>
    internal static class Host
    {
        internal static Session Session(string sRequest, string sResponse, bool bUnlocked = false)
        {
            Session oSession = new Session(Encoding.UTF8.GetBytes(sRequest), Encoding.UTF8.GetBytes(sResponse));
            if (bUnlocked) oSession.oFlags["x-Unlocked"] = "true";
            return oSession;
        }

        internal static Session Request(string sHeaders, string sBody = "", bool bUnlocked = false)
        {
            return Session("GET /page?q=1 HTTP/1.1\r\nHost: www.example.com\r\n" + sHeaders + "\r\n" + sBody, "HTTP/1.1 200 OK\r\n\r\n", bUnlocked);
        }

        internal static Session Response(string sHeaders, string sBody = "", string sStatus = "200 OK")
        {
            return Session("GET /page HTTP/1.1\r\nHost: www.example.com\r\n\r\n", "HTTP/1.1 " + sStatus + "\r\n" + sHeaders + "\r\n" + sBody);
        }

        internal static TabPage Show(Inspector2 oInspector, Session oSession)
        {
            TabPage oPage = new TabPage();
            oInspector.AddToTab(oPage);
            oInspector.AssignSession(oSession);
            return oPage;
        }

        /// <summary>
        /// The text of an analyzer tab, with its line ends as \n.
        /// </summary>
        internal static string Text(Inspector2 oInspector, Session oSession)
        {
            return Analysis(Show(oInspector, oSession)).Text.Replace("\r\n", "\n");
        }

        internal static RichTextBox Analysis(TabPage oPage)
        {
            return ((AnalyzerViewer)oPage.Controls[0]).txtAnalysis;
        }
    }
}
