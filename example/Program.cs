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
                foreach (IWSMInspector oTab in AddRow(oRows, typeof(IWSMInspector), null)) oTab.AssignMessage(oMessage);
            }

            Application.Run(oForm);

            foreach (IRequestInspector2 oTab in oRequestTabs.Cast<IRequestInspector2>().Where(t => t.bDirty))
            {
                oSession.oRequest.headers = oTab.headers ?? oSession.oRequest.headers;
                oSession.requestBodyBytes = oTab.body ?? oSession.requestBodyBytes;
            }
            foreach (IResponseInspector2 oTab in oResponseTabs.Cast<IResponseInspector2>().Where(t => t.bDirty))
            {
                oSession.oResponse.headers = oTab.headers ?? oSession.oResponse.headers;
                oSession.responseBodyBytes = oTab.body ?? oSession.responseBodyBytes;
            }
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
        /// One tab for each public inspector of the Standard assembly that implements the side,
        /// in GetOrder() order, fed the session when there is one; the tab that scores highest
        /// for the session is selected.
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
            }
            return oInspectors;
        }
    }
}
