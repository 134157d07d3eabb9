using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Fiddler;

namespace Standard
{
    /// <summary>
    /// Class to inspect and format Request Cookie data with an InspectorView.
    /// </summary>
    public sealed class RequestCookieAnalyzer : Inspector2, IRequestInspector2
    {
        /// <summary>
        /// Do not allow edit of Cookies
        /// </summary>
        public bool bReadOnly { get { return true; } set { } }

        /// <summary>
        /// This inspector's order on its parent TabControl.
        /// </summary>
        /// <returns>Integer score, with 0 for default and other numbers reflecting the specified position.</returns>
        public override int GetOrder()
        {
            return 80;
        }


        /// <summary>
        /// Clear the display text when clearing view
        /// </summary>
        public void Clear()
        {
            // This and the headers setter use myControl without a null check, so AddToTab must
            // have run first. Only SetFontSize guards against a missing control.
            myControl.txtAnalysis.Clear();
        }

        private AnalyzerViewer myControl;
        public RequestCookieAnalyzer()
        {
        }


        /// <summary>
        /// Parses cookie-string and returns an indented, formatted string.
        /// </summary>
        /// <param name="sCookies"></param>
        /// <returns></returns>
        private static string FormatCookie(string sCookies)
        {
            StringBuilder builder = new StringBuilder();
            string[] aCookies = sCookies.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string sCurrCookie in aCookies)
            {
                string sCookie = sCurrCookie.Trim();
                if (sCookie.Length < 1) continue;

                // This is true when there is exactly one '=' or none (both sides -1), so a bare
                // token such as "flag" is also printed as is. Only two or more '=' take the split
                // path below.
                if (sCookie.IndexOf("=") == sCookie.LastIndexOf("="))
                {
                    // Just one name value pair in the cookie
                    builder.AppendLine("\t" + sCookie);
                }
                else
                {
                    // This cookie contains key-value pairs
                    int iEqualsIndex = sCookie.IndexOf("=") + 1;
                    // sName keeps the trailing '=' because iEqualsIndex points past it. For
                    // example, "s=a=1&b=2" prints "s=", then "a=1" and "b=2" on deeper indented
                    // lines.
                    string sName = sCookie.Substring(0, iEqualsIndex);
                    builder.AppendLine("\t" + sName);
                    sCookie = sCookie.Substring(iEqualsIndex);

                    // Empty segments from "&&" or a trailing '&' are dropped. A value with no '&'
                    // prints as a single segment.
                    string[] segs = sCookie.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string sPart in segs)
                    {
                        builder.AppendFormat("\t\t{0}\r\n", sPart.Trim());
                    }
                    builder.AppendLine();
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Populate the Cookie view from the Request Headers
        /// </summary>
        public Fiddler.HTTPRequestHeaders headers
        {
            get { return null; }
            set
			{
                // The old text is cleared first, so a null header set leaves the view empty
                // instead of showing the previous request.
                myControl.txtAnalysis.Clear();


                if (value == null) return;
                StringBuilder builder = new StringBuilder();
                foreach (HTTPHeaderItem oHeader in value)
                {
                    // Header names are compared case-insensitively. Each matching header gets its
                    // own block, so a request with two Cookie headers shows two blocks.
                    if (String.Equals(oHeader.Name, "Cookie", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string sData = oHeader.Value;
                        builder.AppendFormat("Request sent {0:N0} bytes of Cookie data:\n\n{1}\n", sData.Length, FormatCookie(sData));
                    }
                    else if (String.Equals(oHeader.Name, "Origin-Cookie", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string sData = oHeader.Value;
                        // Origin-Cookie and Cookie2 values are shown raw and are not split by
                        // FormatCookie.
                        builder.AppendFormat("Request sent {0:N0} bytes of Origin-Cookie data:\n\n{1}\n", sData.Length, sData);
                    }
                    else if (String.Equals(oHeader.Name, "Cookie2", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string sData = oHeader.Value;
                        builder.AppendFormat("Request sent {0:N0} bytes of Cookie2 data:\n\n{1}\n", sData.Length, sData);
                    }
                }

                // The builder is empty only when no Cookie, Origin-Cookie or Cookie2 header was
                // found.
                if (builder.Length < 1)
                    builder.AppendLine("This request did not send any cookie data.");

                myControl.txtAnalysis.Text = builder.ToString();
            }
        }

        /// <summary>
        /// Ignore modifications to Cookie data
        /// </summary>
        public byte[] body
        {
            get { return null; }
            set { }
        }

        /// <summary>
        /// NEVER allow this inspector to modify the data displayed
        /// </summary>
        public bool bDirty
        {
            get { return false; }
        }

        public override void SetFontSize(float flSizeInPoints)
        {
            if (null != myControl)
            {
                myControl.txtAnalysis.Font = new Font(myControl.txtAnalysis.Font.FontFamily, flSizeInPoints);
            }
        }

        /// <summary>
        /// Add this inspector to its TabPage
        /// </summary>
        /// <param name="o"></param>
        public override void AddToTab(TabPage o)
        {
            myControl = new AnalyzerViewer(this);
            o.Text = "Cookies";
            o.Controls.Add(myControl);
            o.Controls[0].Dock = DockStyle.Fill;
        }
    }
}
