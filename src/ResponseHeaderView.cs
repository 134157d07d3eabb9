/*
 * Shows a response's headers in a Fiddler inspector tab as a tree grouped by topic, with the
 * status line in a text box that can be made editable. The constructor builds the HeaderView
 * control and its status-line suggestions, and AddToTab places that control in the tab. Setting
 * headers stores the collection in the control, sorts each header into one of six groups by name,
 * highlights headers that matter for the status code, and rebuilds the tree. bReadOnly switches
 * editing on and off. The control's m_bDirty flag tracks edits and is cleared whenever headers are
 * read or set.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Fiddler;
using System.Drawing;

namespace Standard
{
    /// <summary>
    /// Headers made pretty in a TreeView
    /// </summary>
    public sealed class ResponseHeaderView: Fiddler.Inspector2, Fiddler.IResponseInspector2
    {
        /// <summary>
        /// Starts true; because the setter returns early on no change, a first assignment of true
        /// alters no colors.
        /// </summary>
        private bool m_bReadOnly = true;

        /// <summary>
        /// Created in the constructor, so it already exists when any other member runs.
        /// </summary>
        private Standard.HeaderView myControl;

        public override void SetFontSize(float flSizeInPoints) {
            // The null check only guards; the constructor has already created the control.
            if (null != myControl) { myControl.SetFontSize(flSizeInPoints); }
        }

        //The Order() API can be used by Scripts to specify a preferred position in the UI for this Inspector vs. any others
        // which should appear inside the RESPONSE Inspectors TabControl.
        // AddOrder : [IA_TOP=0 ... IA_BOTTOM=100]
        public override int GetOrder() { return -500; }

        #region IResponseInspector Members

        /// <summary>
        /// Set to True if the UI should be ReadOnly
        /// </summary>
        public bool bReadOnly
        {
            get { return m_bReadOnly; }
            set
            {
                // Returning on no change means edit state and colors are touched only on a real
                // switch.
                if (value == m_bReadOnly) return;
                m_bReadOnly = value;
                // Tree labels and the headline become editable together. Both get the window color
                // when editable and the disabled-edit color when read-only.
                this.myControl.tvHeaders.LabelEdit = !value;
                this.myControl.txtHeadline.ReadOnly = value;

                if (value)
                {
                    this.myControl.tvHeaders.BackColor = Fiddler.CONFIG.colorDisabledEdit;
                    this.myControl.txtHeadline.BackColor = Fiddler.CONFIG.colorDisabledEdit;
                }
                else
                {
                    this.myControl.tvHeaders.BackColor = System.Drawing.Color.FromKnownColor(System.Drawing.KnownColor.Window);
                    this.myControl.txtHeadline.BackColor = System.Drawing.Color.FromKnownColor(System.Drawing.KnownColor.Window);
                }
            }
        }

        /// <summary>
        /// Resets the view to empty: no headline, no tree nodes, no stored headers, not dirty, and
        /// the edit-all link disabled. The headers setter calls this for null.
        /// </summary>
        public void Clear()
        {
            myControl.txtHeadline.Clear();
            myControl.lblTitle.Text = "No Response Data";
            // BeginUpdate and EndUpdate stop the tree from redrawing while its nodes are removed.
            myControl.tvHeaders.BeginUpdate();
            myControl.tvHeaders.Nodes.Clear();
            myControl.tvHeaders.EndUpdate();
            myControl.m_bDirty = false;
            myControl.m_headers = null;

            myControl.lnkEditAll.Enabled = false;
        }

        public HTTPResponseHeaders headers
        {
            get
            {
                // Reading the headers clears the dirty flag, so the view counts as clean once a
                // caller has fetched them.
                myControl.m_bDirty = false;
                // The as cast yields null when nothing is stored, for example after Clear.
                return myControl.m_headers as Fiddler.HTTPResponseHeaders; 
            }
            set
            {
                if (value == null) { Clear(); return; }
                myControl.m_bDirty = false;
                myControl.lnkEditAll.Enabled = true;
                myControl.lblTitle.Text = "Response Headers";

                myControl.m_headers = value;
                myControl.txtHeadline.Text = value.HTTPVersion + " " + value.HTTPResponseStatus;

                // Six group nodes, all using image index 0. Headers are sorted into them, and
                // empty groups are dropped further down.
                var oCacheNode = new TreeNode("Cache", 0, 0);
                var oEntityNode = new TreeNode("Entity", 0, 0);
                var oTransportNode = new TreeNode("Transport", 0, 0);
                var oAuthNode = new TreeNode("Cookies / Login", 0, 0);
                var oSecurityNode = new TreeNode("Security", 0, 0);
                var oMiscNode = new TreeNode("Miscellaneous", 0, 0);


                // Font for header nodes
                Font oNodeFont = new Font(myControl.tvHeaders.Font, FontStyle.Regular);

                // A single regular-weight font is shared by every header node, so header lines
                // appear regular while group nodes keep the bold tree font set in AddToTab.
                TreeNode oChild;
                string sLookup;
                string sTextValue;
                foreach (HTTPHeaderItem hhi in value)
                {
                    // Wrapping the name in commas makes the comma lists below match whole names
                    // only: Age becomes ,Age, and cannot match part of a longer name. The checks
                    // run in order, and the first match decides the group.
                    sLookup = String.Format(",{0},", hhi.Name);
                    // The node text is "Name: Value", shortened by Utilities.EllipsizeIfNeeded
                    // with a limit of 259.
                    sTextValue = Utilities.EllipsizeIfNeeded(String.Format("{0}: {1}", hhi.Name, hhi.Value), 259);

                    // CACHE-RELATED HEADERS
                    // http://msdn.microsoft.com/en-us/library/ms533020(VS.85).aspx
                    if ((",age,cache-control,date,expires,key,pragma,vary,".OICContains(sLookup)) || (hhi.Name.OICStartsWith("x-cache")))
                    {
                        oChild = oCacheNode.Nodes.Add(sTextValue);
                    }

                    // ENTITY-RELATED HEADERS
                    // http://msdn.microsoft.com/en-us/library/ms533020(VS.85).aspx
                    else if ((hhi.Name.OICStartsWith("content-")) || (",etag,last-modified,".OICContains(sLookup)))
                    {
                        // Any name starting with content- lands here before the transport and
                        // security lists are tried. So Content-Encoding and
                        // Content-Security-Policy are shown under Entity.
                        oChild = oEntityNode.Nodes.Add(sTextValue);
                        // Content-Range is highlighted only on a 206 response.
                        if ((206 == value.HTTPResponseCode) && (hhi.Name.OICEquals("Content-Range")))
                        {
                            oChild.ForeColor = myControl.colorCriticalHeader;
                        }
                    }

                    // TRANSPORT-RELATED HEADERS
                    // http://msdn.microsoft.com/en-us/library/ms533020(VS.85).aspx
                    else if (",alternate-protocol,alt-svc,content-encoding,transfer-encoding,get-dictionary,oh,hh,via,keep-alive,location,proxy-connection,connection,".OICContains(sLookup))
                    {
                        oChild = oTransportNode.Nodes.Add(sTextValue);
                        // Location is highlighted on status codes that Utilities.IsRedirectStatus
                        // accepts, and on 201.
                        if ((Utilities.IsRedirectStatus(value.HTTPResponseCode) || (201 == value.HTTPResponseCode))
                            && hhi.Name.OICEquals("Location"))
                        {
                            oChild.ForeColor = myControl.colorCriticalHeader;
                        }
                    }
                    
                    // AUTH-RELATED HEADERS
                    // http://msdn.microsoft.com/en-us/library/ms533020(VS.85).aspx
                    else if (",set-cookie,p3p,www-authenticate,proxy-authenticate,proxy-support,persistent-auth,set-cookie2,".OICContains(sLookup))
                    {
                        oChild = oAuthNode.Nodes.Add(sTextValue);
                        // Highlights the challenge header that matches the status:
                        // WWW-Authenticate on 401, Proxy-Authenticate on 407.
                        if ((401 == value.HTTPResponseCode) && (hhi.Name.OICEquals("WWW-Authenticate")))
                        {
                            oChild.ForeColor = myControl.colorCriticalHeader;
                        }
                        if ((407 == value.HTTPResponseCode) && (hhi.Name.OICEquals("Proxy-Authenticate")))
                        {
                            oChild.ForeColor = myControl.colorCriticalHeader;
                        }
                    }
                    else if (",x-frame-options,x-content-type-options,x-xss-protection,strict-transport-security,x-content-security-policy,x-webkit-csp,allow,".OICContains(sLookup) || hhi.Name.OICStartsWithAny(new String[] { "x-xsrf", "sec-", "timing-allow-origin", "access-control-", "content-security-", "Public-Key-Pins" }))
                    {
                        // Security covers the listed names plus any name starting with one of the
                        // given prefixes.
                        oChild = oSecurityNode.Nodes.Add(sTextValue);
                    }
                    // MISC HEADERS
                    else
                    {
                        // Every header not matched above goes here, so each header gets exactly
                        // one node.
                        oChild = oMiscNode.Nodes.Add(sTextValue);
                    }


                    // The Tag links each node back to its header item.
                    oChild.Tag = hhi;
                    oChild.NodeFont = oNodeFont;
                }

                // The old nodes are removed only now, after all new nodes are built, inside a
                // single BeginUpdate and EndUpdate pair.
                myControl.tvHeaders.BeginUpdate();
                myControl.tvHeaders.Nodes.Clear();

                List<TreeNode> alNodesToAdd = new List<TreeNode>();
                // Sets a fixed display order: Cache, Cookies / Login, Entity, Miscellaneous,
                // Security, Transport. Groups with no headers are left out, and the rest are
                // expanded.
                foreach (TreeNode oNode in new[] { oCacheNode, oAuthNode, oEntityNode, oMiscNode, oSecurityNode, oTransportNode })
                {
                    if ((null != oNode.Nodes) && (oNode.Nodes.Count > 0))
                    {
                        alNodesToAdd.Add(oNode);
                        oNode.Expand();
                    }
                }

                myControl.tvHeaders.Nodes.AddRange(alNodesToAdd.ToArray());
                myControl.tvHeaders.EndUpdate();
                // Scrolls back to the first group when there are two or more groups.
                if (myControl.tvHeaders.Nodes.Count > 1) myControl.tvHeaders.TopNode = myControl.tvHeaders.Nodes[0];

            }
        }

        /// <summary>
        /// Returns the same score for every MIME type.
        /// </summary>
        public override int ScoreForContentType(string sMIMEType)
        {
            return 5;
        }

        /// <summary>
        /// The checks run in order. An empty body returns 25 before the Content-Encoding and tunnel
        /// checks, so an empty-body tunnel also gets 25. Any other session falls back to the base
        /// score.
        /// </summary>
        public override int ScoreForSession(Fiddler.Session oS)
        {
            if (Utilities.IsNullOrEmpty(oS.responseBodyBytes))
            {
                return 25;
            }
            if (oS.oResponse.headers.Exists("Content-Encoding"))
                return 55;
            if (oS.isTunnel)
                return 15;
            return base.ScoreForSession(oS);
        }

        /// <summary>
        /// Offers no body, and an assigned body is ignored.
        /// </summary>
        public byte[] body { get { return null; } set { } }

        public bool bDirty { get { return myControl.m_bDirty; } }

        /// <summary>
        /// Clears the flag and always reports success.
        /// </summary>
        public override bool UnsetDirtyFlag()
        {
            myControl.m_bDirty = false;
            return true;
        }
        #endregion

        public ResponseHeaderView()
        {
            myControl = new HeaderView(this);

            // Status lines offered as suggestions while the headline is being edited.
            myControl.txtHeadline.AutoCompleteCustomSource.AddRange(new string[] { "HTTP/1.1 200 OK", 
                "HTTP/1.1 201 Created", "HTTP/1.1 202 Accepted", "HTTP/1.1 203 Non-Authoritative Information", "HTTP/1.1 204 No Content", "HTTP/1.1 205 Reset Content", "HTTP/1.1 206 Partial Content", "HTTP/1.1 207 Multi-Status", "HTTP/1.1 300 Multiple Choices", "HTTP/1.1 301 Moved Permanently", "HTTP/1.1 302 Found", "HTTP/1.1 303 See Other", "HTTP/1.1 304 Not Modified", "HTTP/1.1 307 Temporary Redirect", "HTTP/1.1 308 Permanent Redirect", "HTTP/1.1 400 Bad Request", "HTTP/1.1 401 Unauthorized", "HTTP/1.1 402 Payment Required", "HTTP/1.1 403 Forbidden", "HTTP/1.1 404 Not Found", "HTTP/1.1 405 Method Not Allowed", "HTTP/1.1 406 Not Acceptable", "HTTP/1.1 407 Proxy Authentication Required", "HTTP/1.1 408 Request Timeout", "HTTP/1.1 409 Conflict", "HTTP/1.1 410 Gone", "HTTP/1.1 411 Length Required", "HTTP/1.1 412 Precondition Failed", "HTTP/1.1 413 Request Entity Too Large", "HTTP/1.1 414 Request-URI Too Long", "HTTP/1.1 415 Unsupported Media Type", "HTTP/1.1 416 Requested Range Not Satisfiable", "HTTP/1.1 417 Expectation Failed", "HTTP/1.1 422 Unprocessable Entity", "HTTP/1.1 423 Locked", "HTTP/1.1 424 Failed Dependency", "HTTP/1.1 425 Unordered Collection", "HTTP/1.1 426 Upgrade Required", "HTTP/1.1 449 Retry With", "HTTP/1.1 450 Blocked by Windows Parental Controls", "HTTP/1.1 451 Blocked for Legal Reasons", 
                "HTTP/1.1 500 Internal Server Error", "HTTP/1.1 501 Not Implemented", "HTTP/1.1 502 Bad Gateway", "HTTP/1.1 503 Service Unavailable", "HTTP/1.1 504 Gateway Timeout", "HTTP/1.1 505 HTTP Version Not Supported", "HTTP/1.1 506 Variant Also Negotiates", "HTTP/1.1 507 Insufficient Storage", "HTTP/1.1 509 Bandwidth Limit Exceeded", "HTTP/1.1 510 Not Extended"
            });

            myControl.txtHeadline.AutoCompleteMode = AutoCompleteMode.Suggest;
            myControl.txtHeadline.AutoCompleteSource = AutoCompleteSource.CustomSource;
            // Suggestions turn off whenever the headline becomes read-only and back on when it
            // becomes editable.
            myControl.txtHeadline.ReadOnlyChanged += delegate(object s, EventArgs e)
                {
                    myControl.txtHeadline.AutoCompleteMode = (myControl.txtHeadline.ReadOnly ? AutoCompleteMode.None : AutoCompleteMode.Suggest);
                };
        }

        public override void AddToTab(TabPage o)
        {
            // The tree takes the tab's font size in bold, and the headline uses the tab's font
            // unchanged.
            o.Text = "Headers";

            // Use the tab's font size, in bold, for the TreeView
            myControl.tvHeaders.Font = new Font(myControl.tvHeaders.Font.FontFamily, o.Font.Size, FontStyle.Bold);
            myControl.txtHeadline.Font = o.Font;
            o.Controls.Add(myControl);
            // Fill docking sizes the control to the tab.
            o.Controls[0].Dock = System.Windows.Forms.DockStyle.Fill;


        }
    }

}
