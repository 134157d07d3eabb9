// The host's part, and no more: builds a session from a raw request and a raw response, shows
// every inspector of the Standard assembly in one window, and prints the edited request and
// response when the window closes.
//   Example.exe REQUEST_FILE RESPONSE_FILE [--unlocked] [--ws MESSAGE_FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Fiddler;

namespace Example
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Example.exe REQUEST_FILE RESPONSE_FILE [--unlocked] [--ws MESSAGE_FILE]");
                return 2;
            }
            Session oSession = new Session(File.ReadAllBytes(args[0]), File.ReadAllBytes(args[1]));
            if (args.Contains("--unlocked")) oSession.oFlags["x-Unlocked"] = "true";
            int iWS = Array.IndexOf(args, "--ws");

            Application.EnableVisualStyles();
            Form oForm = new Form { Text = "Inspectors: " + oSession.fullUrl, Width = 1000, Height = 800 };
            TableLayoutPanel oRows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0 };
            oForm.Controls.Add(oRows);

            List<Inspector2> oRequestTabs = AddRow(oRows, typeof(IRequestInspector2), oSession);
            List<Inspector2> oResponseTabs = AddRow(oRows, typeof(IResponseInspector2), oSession);
            if (iWS >= 0)
            {
                WebSocketMessage oMessage = new WebSocketMessage(File.ReadAllBytes(args[iWS + 1]));
                foreach (Inspector2 oTab in AddRow(oRows, typeof(IWSMInspector), null))
                {
                    // A finished message is shown read-only.
                    ((IBaseInspector2)oTab).bReadOnly = true;
                    ((IWSMInspector)oTab).AssignMessage(oMessage);
                }
            }

            Application.Run(oForm);

            foreach (Inspector2 oTab in oRequestTabs.Concat(oResponseTabs)) TakeEdits(oTab, oSession);
            using (Stream oOut = Console.OpenStandardOutput())
            {
                foreach (byte[] arrPart in new[] { oSession.oRequest.headers.ToByteArray(true, true, true), oSession.requestBodyBytes, CONFIG.oHeaderEncoding.GetBytes("\r\n\r\n"), oSession.oResponse.headers.ToByteArray(true, true), oSession.responseBodyBytes })
                {
                    oOut.Write(arrPart, 0, arrPart.Length);
                }
            }
            return 0;
        }

        /// <summary>
        /// When the inspector is dirty, its non-null headers and body replace its side of the
        /// session.
        /// </summary>
        private static void TakeEdits(Inspector2 oInspector, Session oSession)
        {
            if (oInspector is IRequestInspector2 oRequest && oRequest.bDirty)
            {
                oSession.oRequest.headers = oRequest.headers ?? oSession.oRequest.headers;
                oSession.requestBodyBytes = oRequest.body ?? oSession.requestBodyBytes;
            }
            else if (oInspector is IResponseInspector2 oResponse && oResponse.bDirty)
            {
                oSession.oResponse.headers = oResponse.headers ?? oSession.oResponse.headers;
                oSession.responseBodyBytes = oResponse.body ?? oSession.responseBodyBytes;
            }
        }

        /// <summary>
        /// One tab for each public inspector of the Standard assembly that implements the side,
        /// in GetOrder() order, fed the session when there is one; the tab that scores highest
        /// for the session is selected. The tab being left hands its edits to the session, and
        /// the tab opened is fed the session again.
        /// </summary>
        private static List<Inspector2> AddRow(TableLayoutPanel oRows, Type tSide, Session oSession)
        {
            TabControl oTabs = new TabControl { Dock = DockStyle.Fill };
            oRows.RowCount++;
            oRows.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            oRows.Controls.Add(oTabs);
            List<Inspector2> oInspectors = typeof(Standard.XMLView).Assembly.GetExportedTypes()
                .Where(t => t.IsSubclassOf(typeof(Inspector2)) && !t.IsAbstract && tSide.IsAssignableFrom(t))
                .Select(t => (Inspector2)Activator.CreateInstance(t))
                .OrderBy(o => o.GetOrder()).ToList();
            foreach (Inspector2 oInspector in oInspectors)
            {
                TabPage oPage = new TabPage();
                oTabs.TabPages.Add(oPage);
                oInspector.AddToTab(oPage);
                if (oSession != null) oInspector.AssignSession(oSession);
            }
            if (oSession != null && oInspectors.Count > 0)
            {
                List<int> oScores = oInspectors.Select(o => o.ScoreForSession(oSession)).ToList();
                oTabs.SelectedIndex = oScores.IndexOf(oScores.Max());
                oTabs.Deselecting += (s, e) => TakeEdits(oInspectors[e.TabPageIndex], oSession);
                oTabs.Selected += (s, e) => oInspectors[e.TabPageIndex].AssignSession(oSession);
            }
            return oInspectors;
        }
    }
}
