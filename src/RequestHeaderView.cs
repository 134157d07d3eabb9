/*
 * Shows one request's headers in a tree of category groups, and the same inspector serves for
 * reading or editing. Setting headers rebuilds the whole tree from the header collection and
 * stores it on the HeaderView control. Toggling bReadOnly re-runs that setter, so the Cookie
 * header is split into per-cookie child nodes only in read-only mode. The dirty flag also lives on
 * the control; the headers getter, UnsetDirtyFlag and Clear each reset it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Fiddler;

namespace Standard
{
    /// <summary>
    /// Class to display and edit Request Headers with a View
    /// </summary>
    public sealed class RequestHeaderView : Inspector2, IRequestInspector2
    {
        /// <summary>
        /// Starts read-only, so assigning true first is a no-op in the bReadOnly setter; only the
        /// first assignment of false does any work.
        /// </summary>
        private bool m_bReadOnly = true;
        private HeaderView myControl;

        public RequestHeaderView()
        {
            // Created here rather than in AddToTab, so headers, Clear and bReadOnly always have a
            // control to write to; AddToTab only sets fonts on it and docks it.
            myControl = new HeaderView(this);
        }

		public override void SetFontSize(float flSizeInPoints)
		{
			if (null != myControl)
            {
                myControl.SetFontSize(flSizeInPoints);
			}
		}

        /// <summary>
        /// Inspector's order on its parent TabControl
        /// </summary>
        /// <returns></returns>
        public override int GetOrder()
        {
            // Constant tab-ordering value given to the host; compare 80 returned by the cookie
            // inspector.
            return -500;
        }

        /// <summary>
        /// Toggles the state of the TreeView between Edit-mode and Read-only
        /// </summary>
        public bool bReadOnly
        {
            get { return m_bReadOnly; }
            set
            {
                // Skipping an unchanged value avoids rebuilding the tree for nothing.
                if (value == m_bReadOnly) return;

                m_bReadOnly = value;

                myControl.tvHeaders.LabelEdit = !value;
                myControl.txtHeadline.ReadOnly = value;
                // Assigning the stored headers back rebuilds the tree, so the Cookie header
                // switches between its split view and one editable line; if nothing is stored, the
                // setter calls Clear instead.
                headers = (HTTPRequestHeaders)myControl.m_headers;

                if (value)
                {
                    myControl.tvHeaders.BackColor = CONFIG.colorDisabledEdit;
                    myControl.txtHeadline.BackColor = CONFIG.colorDisabledEdit;
                }
                else
                {
                    myControl.tvHeaders.BackColor = Color.FromKnownColor(KnownColor.Window);
                    myControl.txtHeadline.BackColor = Color.FromKnownColor(KnownColor.Window);
                }
            }
        }

        /// <summary>
        /// Clears the headers UI & internal state
        /// </summary>
        public void Clear()
        {
            // Clear empties the UI, resets the dirty flag and drops the stored headers, so the
            // headers getter returns null afterwards.
            myControl.lblTitle.Text = "No Request Data";
            myControl.txtHeadline.Clear();

            // Clear the headers treeview
            myControl.tvHeaders.BeginUpdate();
            myControl.tvHeaders.Nodes.Clear();
            myControl.tvHeaders.EndUpdate();
            myControl.m_bDirty = false;
            myControl.m_headers = null;
            myControl.lnkEditAll.Enabled = false;
        }

        /// <summary>
        /// Static method which can be called to add cookies within a
        /// cookies header to a tree.
        /// </summary>
        /// <param name="oItem">The HTTP Header containing the cookies</param>
        /// <param name="oNode">The tree node to populate with cookies</param>
        /// <param name="sCookies">The Value of the Cookie header</param>
        /// <param name="oFont">The Font to use for the nodes</param>
        public static void AddCookies(HTTPHeaderItem oItem, TreeNode oNode, string sCookies, Font oFont)
        {
            // Example: "a=1; b=x=1&y=2" adds "a=1" directly under oNode, and a node "b" with
            // children "x=1" and "y=2"; every node is tagged with oItem, and each label is
            // shortened to 259 characters.
            string[] aCookies = sCookies.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string sCurrCookie in aCookies)
            {
                string sCookie = sCurrCookie.Trim();
                if (sCookie.Length < 1) continue;

                // Equal positions mean zero or one '='; a token without '=' gives -1 for both and
                // also takes this branch.
                if (sCookie.IndexOf("=") == sCookie.LastIndexOf("="))
                {
                    // Just one name value pair in the cookie
                    TreeNode oCookieValue = new TreeNode(Utilities.EllipsizeIfNeeded(sCookie, 259));
                    oCookieValue.NodeFont = oFont;
                    oNode.Nodes.Add(oCookieValue);
                    oCookieValue.Tag = oItem;
                }
                else
                {
                    // This cookie contains key-value pairs
                    string sName = sCookie.Substring(0, sCookie.IndexOf("="));
                    TreeNode oCookieNode = new TreeNode(Utilities.EllipsizeIfNeeded(sName, 259));
                    oCookieNode.NodeFont = oFont;
                    oCookieNode.Tag = oItem;
                    oNode.Nodes.Add(oCookieNode);

                    sCookie = sCookie.Substring(sCookie.IndexOf("=") + 1);
                    string[] segs = sCookie.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string sPart in segs)
                    {
                        TreeNode oCookieValue = new TreeNode(Utilities.EllipsizeIfNeeded(sPart.Trim(), 259));
                        oCookieValue.Tag = oItem;
                        oCookieValue.NodeFont = oFont;
                        oCookieNode.Nodes.Add(oCookieValue);
                    }
                }
            }
        }

        /// <summary>
        /// Populates the TreeView with Request Headers and their values
        /// </summary>
        public HTTPRequestHeaders headers
        {
            // Reading the headers also marks the view clean.
            get { 
                myControl.m_bDirty = false; 
                return (HTTPRequestHeaders)myControl.m_headers; 
            }
            set
            {
                // A null assignment clears the view instead of building an empty tree.
                if (value == null)
                {
                    Clear();
                    return;
                }

                myControl.m_bDirty = false;
                myControl.lnkEditAll.Enabled = true;
                myControl.lblTitle.Text = "Request Headers";
                // Kept so a later bReadOnly toggle can rebuild the tree from the same object.
                myControl.m_headers = value;                
                myControl.txtHeadline.Multiline = false;
                // Example headline: "GET /index.html HTTP/1.1".
                myControl.txtHeadline.Text = string.Format("{0} {1} {2}", value.HTTPMethod, value.RequestPath, value.HTTPVersion);

                // We'll flag certain headers to group them together
                TreeNode oCacheNode = new TreeNode("Cache", 0, 0);
                TreeNode oClientNode = new TreeNode("Client", 0, 0);
                TreeNode oEntity = new TreeNode("Entity", 0, 0);
                TreeNode oTransport = new TreeNode("Transport", 0, 0);
                TreeNode oCookieRoot = new TreeNode("Cookies", 0, 0);
                TreeNode oSecurity = new TreeNode("Security", 0, 0);
                TreeNode oMisc = new TreeNode("Miscellaneous", 0, 0);
                System.Windows.Forms.TreeNode oNode;
                // AddToTab makes the tree font bold, so header rows are set to this regular font
                // and only group labels stay bold.
                Font oRegularFont = new Font(myControl.tvHeaders.Font, FontStyle.Regular);
                foreach (HTTPHeaderItem iHeader in value)
                {
                    // Wrapping the name in commas makes the list lookups match whole names only;
                    // "Type" becomes ",type,", which is not found inside ",content-type," because
                    // a hyphen precedes it there.
                    string sCheck = String.Format(",{0},", iHeader.Name);      //buffer value to short-cut code
                    // Label shown for every header except Cookie in read-only mode, shortened to
                    // 259 characters.
                    string sShortNodeValue = Utilities.EllipsizeIfNeeded(String.Format("{0}: {1}", iHeader.Name, iHeader.Value), 259);
                    // Checks run in order and the first match wins; for example "upgrade" is in
                    // the Transport list, so it never reaches the Security test.
                    if (",avail-dictionary,cache-control,if-none-match,if-modified-since,pragma,if-unmodified-since,if-range,if-match,".OICContains(sCheck))
                    {
                        oNode = oCacheNode.Nodes.Add(sShortNodeValue);
                    }
                    else if (",content-length,content-range,content-type,content-disposition,".OICContains(sCheck))
                    {
                        oNode = oEntity.Nodes.Add(sShortNodeValue);
                    }
                    else if (",expect,content-encoding,te,transfer-encoding,host,proxy-connection,connection,upgrade,".OICContains(sCheck))
                    {
                        oNode = oTransport.Nodes.Add(sShortNodeValue);
                    }
                    else if (",x-download-initiator,x-requested-with,x-office-version,accept,accept-charset,accept-encoding,accept-language,ch,user-agent,ua-color,ua-cpu,ua-os,ua-pixels,save-data,downlink,viewport-width,width,dpr,".OICContains(sCheck))
                    {
                        oNode = oClientNode.Nodes.Add(sShortNodeValue);
                    }
                    else if (m_bReadOnly && iHeader.Name.OICEquals("cookie"))
                    {
                        oNode = oCookieRoot.Nodes.Add(iHeader.Name);
                        AddCookies(iHeader, oNode, iHeader.Value, oRegularFont);
                    }
                    else if (",cookie,cookie2,dnt,".OICContains(sCheck))
                    {
                        oNode = oCookieRoot.Nodes.Add(sShortNodeValue);
                    }
                    else if (",upgrade-insecure-requests,authorization,proxy-authorization,origin,".OICContains(sCheck) || iHeader.Name.OICStartsWith("sec-") )
                    {
                        oNode = oSecurity.Nodes.Add(sShortNodeValue);
                    }
                    else
                    {
                        oNode = oMisc.Nodes.Add(sShortNodeValue);
                    }

                    // Each header node carries its HTTPHeaderItem in Tag, so a selected node leads
                    // back to the header it shows.
                    oNode.Tag = iHeader;
                    oNode.NodeFont = oRegularFont;
                }

                // The final step is to build the tree and expand all the nodes
                myControl.tvHeaders.BeginUpdate();
                myControl.tvHeaders.Nodes.Clear();

                List<TreeNode> oHeaderGroups = new List<TreeNode>();
                // Fixed display order of groups; groups with no children are left out and the rest
                // are shown fully expanded.
                foreach (TreeNode oGroupNode in new TreeNode[] { oCacheNode, oClientNode, oCookieRoot, oEntity, oMisc, oTransport, oSecurity })
                {
                    if ((oGroupNode.Nodes != null) && (oGroupNode.Nodes.Count > 0))
                    {
                        oHeaderGroups.Add(oGroupNode);
                        oGroupNode.ExpandAll();
                    }
                }
                myControl.tvHeaders.Nodes.AddRange(oHeaderGroups.ToArray());
                myControl.tvHeaders.EndUpdate();
                // Scrolls back to the first group only when more than one group is shown.
                if (myControl.tvHeaders.Nodes.Count > 1) myControl.tvHeaders.TopNode = myControl.tvHeaders.Nodes[0];
            }
        }

		public override int ScoreForContentType(string sMIMEType)
		{
			// Same score for every MIME type.
			return 5;
		}

		public override int ScoreForSession(Session oS)
		{
			// The empty-body test runs first, so a tunnel session without a body scores 25, not
			// 15.
			if (Utilities.IsNullOrEmpty(oS.requestBodyBytes))
			{
				return 25;
			}
			if (oS.isTunnel)
			{
				return 15;
			}
			return base.ScoreForSession(oS);
		}

        /// <summary>
        /// This Inspector does not handle the Body byte-array
        /// </summary>
        public byte[] body
        {
            get { return null; }
            set { }
        }

        public bool bDirty
        {
            // The flag is kept on the control, which the headers getter, Clear, UnsetDirtyFlag and
            // the headers setter all reset.
            get { return myControl.m_bDirty; }
        }

        public override bool UnsetDirtyFlag()
        {
            myControl.m_bDirty = false;
            // Always reports success after clearing the flag.
            return true;
        }

        /// <summary>
        /// This inspector adds a TreeView (and supporting UI) to a TabControl
        /// </summary>
        /// <param name="o"></param>
        public override void AddToTab(TabPage o)
        {
            o.Text = "Headers";

            // Bold tree font at the tab's size; header nodes override it with a regular font in
            // the headers setter.
            myControl.tvHeaders.Font = new Font(myControl.tvHeaders.Font.FontFamily, o.Font.Size, FontStyle.Bold);
            myControl.txtHeadline.Font = o.Font;
            
            o.Controls.Add(myControl);
            o.Controls[0].Dock = DockStyle.Fill;
        }
    }
}
