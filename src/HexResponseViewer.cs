/*
 * Shows an HTTP response, or a WebSocket message payload, in a hex editor as one byte array. The
 * serialized response headers come first when the show-headers option is on, then the body, and
 * the editor's BodyOffset marks the boundary. EnsureReady creates the editor on first need, and
 * AssignSession, AssignMessage and the body setter feed data to UpdateDisplay, which installs a
 * read-only or editable byte provider. Edits are held by the provider until the body or headers
 * getter splits them back into m_Headers and m_entityBody. bBulkUpdating keeps mode and option
 * changes from rebuilding the provider while a session is assigned.
 */
using System;
using System.Windows.Forms;
using Fiddler;
using System.Drawing;
using Be.Windows.Forms;

namespace Standard
{
    public sealed class HexResponseViewer : Inspector2, IResponseInspector2, IWSMInspector
    {
        /// <summary>
        /// Null until EnsureReady builds it; UpdateDisplay, UnsetDirtyFlag and the change handler
        /// use it without checking, so they need it built first.
        /// </summary>
        private HexBoxView myControl;
        /// <summary>
        /// Shown in the tab as a placeholder until EnsureReady adds the editor and hides it.
        /// </summary>
        private Label lblLoading;
        private TabPage myTabPage;
        /// <summary>
        /// Last body and headers assigned or split from the editor; AssignSession compares these
        /// references with the session's to recognise a redisplay of the same response.
        /// </summary>
        private byte[] m_entityBody;
        private HTTPResponseHeaders m_Headers;
        /// <summary>
        /// Set only for the duration of AssignSession so that the bReadOnly setter and the
        /// show-headers handler leave provider building to UpdateDisplay.
        /// </summary>
        private bool bBulkUpdating;
        /// <summary>
        /// Initialised from the preference, true when unset; the show-headers menu handler updates
        /// it and saves it back.
        /// </summary>
        private bool _bShowHeaders = FiddlerApplication.Prefs.GetBoolPref("fiddler.inspectors.ResponseHexView.ShowHeaders", true);

        public HexResponseViewer()
        {
        }

        public void AssignMessage(WebSocketMessage oWSM)
        {
            // Goes through the body setter, which creates the control if needed and redisplays.
            // A message has no headers, so those of an earlier response are dropped first.
            m_Headers = null;
            // Because the body setter rebuilds the display, a 12-byte payload shows as 12 bytes
            // with BodyOffset 0.
            this.body = oWSM.PayloadAsBytes();
        }

        /// <summary>
        /// This function is called by Fiddler to ask the Inspector to create any Controls and add 
        /// them to the passed TabPage.
        /// </summary>
        /// <param name="o">TabPage which needs a new child control</param>
        public override void AddToTab(TabPage o)
        {
            // Stored so EnsureReady can place the editor on this page once it is needed.
            myTabPage = o;

            lblLoading = new Label();
            lblLoading.Size = new Size(150, 25);
            lblLoading.ForeColor = Color.Red;
            lblLoading.Font = new Font("Tahoma", 10);
            lblLoading.Location = new System.Drawing.Point(0, 0);
            lblLoading.Text = "Loading...";
            myTabPage.Controls.Add(lblLoading);

            myTabPage.Text = "HexView";
        }

        public override int GetOrder()
        {
            return -100;
        }

        /// <summary>
        /// Updates the display with the passed response
        /// </summary>
        /// <param name="oSession"></param>
        public override void AssignSession(Session oSession)
        {
            try
            {
                // Cleared again in the finally block whatever path the method takes.
                bBulkUpdating = true;
                // A missing response, response headers or body clears the view instead of showing
                // partial data.
                if ((oSession == null) || (oSession.oResponse == null) ||
                    (oSession.oResponse.headers == null) ||
                    (oSession.responseBodyBytes == null))
                {
                    Clear();
                    return;
                }

                // Same header object and same body array count as a refresh, so the current
                // TopLine, say 25, is saved and put back after the rebuild instead of scrolling to
                // the top.
                bool bRefreshing = (m_Headers == oSession.oResponse.headers) &&
                    (m_entityBody == oSession.responseBodyBytes);

                long iTopLine = 0;

                if (!bRefreshing)
                {
                    m_Headers = oSession.oResponse.headers;
                    m_entityBody = oSession.responseBodyBytes;
                }
                else
                {
                    iTopLine = this.myControl.hexViewer.TopLine;
                }

                // Editing is allowed only while the response is held for tampering or the session
                // has the x-Unlocked flag; the setter also creates the control UpdateDisplay
                // depends on.
                bReadOnly = (oSession.state != Fiddler.SessionStates.HandTamperResponse) &&
                                !oSession.oFlags.ContainsKey("x-Unlocked");

                UpdateDisplay();

                if (bRefreshing)
                {
                    // Applied once UpdateDisplay has put the new provider in place.
                    this.myControl.hexViewer.TopLine = iTopLine;
                }
            }
            finally
            {
                bBulkUpdating = false;
            }
        }

        /// <summary>
        /// Joins the headers (if shown and present) with the body, a null body counting as empty,
        /// and installs a new provider; myControl must exist. For 200 header bytes and a 1000-byte
        /// body, the array is 1200 bytes and BodyOffset is 200; without headers BodyOffset is 0.
        /// </summary>
        private void UpdateDisplay()
        {
            byte[] headersBytes;

            // if we need to show headers
            if (_bShowHeaders && (m_Headers != null))
            {
                // get the headers
                headersBytes = m_Headers.ToByteArray(true, true);

                // update body offset
                this.myControl.hexViewer.BodyOffset = headersBytes.Length;
            }
            else
            {
                this.myControl.hexViewer.BodyOffset = 0;
                headersBytes = Utilities.emptyByteArray;
            }

            // get the body
            byte[] bodyBytes = (m_entityBody == null) ? Utilities.emptyByteArray : m_entityBody;

            // create the array with header and body
            byte[] toDisplay = Utilities.JoinByteArrays(headersBytes, bodyBytes);

            // set the new ByteProvider
            freeOldByteProvider();
            // A StaticByteProvider serves the read-only view; the editable view needs a
            // DynamicByteProvider, whose Changed event drives the body offset updates.
            if (bReadOnly)
            {
                StaticByteProvider sbp = new StaticByteProvider(toDisplay);
                this.myControl.hexViewer.ByteProvider = sbp;
            }
            else
            {
                var dbp = new DynamicByteProvider(toDisplay);
                this.myControl.hexViewer.ByteProvider = dbp;
                dbp.Changed += dynamicByteProvider_Changed;
            }
            
            // Committing immediately keeps bDirty false until the user actually edits.
            this.myControl.hexViewer.ByteProvider.ApplyChanges();
        }

        /// <summary>
        /// Unhooks the change handler from a DynamicByteProvider, disposes the provider if it is
        /// disposable and clears the editor's reference; no effect while the control is not yet
        /// built.
        /// </summary>
        private void freeOldByteProvider()
        {
            if (myControl == null)
                return;

            // dispose byte provider if assigned
            if (this.myControl.hexViewer.ByteProvider != null)
            {
                if (this.myControl.hexViewer.ByteProvider is DynamicByteProvider)
                    this.myControl.hexViewer.ByteProvider.Changed -= this.dynamicByteProvider_Changed;
                IDisposable disposable = this.myControl.hexViewer.ByteProvider as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
                this.myControl.hexViewer.ByteProvider = null;
            }
        }

        /// <summary>
        /// Active only in editable mode with headers shown. Each edit re-parses the full byte array
        /// for the header end and sets BodyOffset to the new body start, so the boundary follows
        /// insertions or deletions in the header area.
        /// </summary>
        private void dynamicByteProvider_Changed(object sender, EventArgs e)
        {
            // don't detect the changed headers if the headers aren't visible
            if (myControl.hexViewer.ReadOnly)
                return;

            if (!_bShowHeaders)
                return;

            // extract the new bytes from the byte provider
            byte[] newBytes = ((DynamicByteProvider)this.myControl.hexViewer.ByteProvider).Bytes.ToArray();

            // try to find the new index of the entity body in the array
            HTTPHeaderParseWarnings oWarns;
            int iHeadEnd = 0;
            int iBodyStartsAtOffset = 0;
            Parser.FindEntityBodyOffsetFromArray(newBytes, out iHeadEnd, out iBodyStartsAtOffset, out oWarns);

            // set the new body offset
            myControl.hexViewer.BodyOffset = iBodyStartsAtOffset;
        }

        /// <summary>
        /// Reports true while no control exists. Setting it creates the control when needed and
        /// updates the editor's read-only state, background, status text and the show-headers
        /// item's enabled state.
        /// </summary>
        public bool bReadOnly
        {
            get
            {
                if (myControl == null)
                    return true;
                return this.myControl.hexViewer.ReadOnly;
            }
            set
            {
                EnsureReady();
                this.myControl.hexViewer.ReadOnly = (value);

                if (value)
                {
                    this.myControl.hexViewer.BackColor = CONFIG.colorDisabledEdit;
                    this.myControl.tsmiShowHeaders.Enabled = true;
                    this.myControl.sbpInsertMode.Text = "Readonly";
                }
                else
                {
                    // we don't want to show and the display of the headers can contain changes (--> enabled)
                    this.myControl.tsmiShowHeaders.Enabled = false;

                    this.myControl.hexViewer.BackColor = Color.FromKnownColor(KnownColor.Window);
                    this.myControl.sbpInsertMode.Text = this.myControl.hexViewer.InsertActive ? "Insert" : "Overwrite";

                    // When editing is turned on outside AssignSession, the current bytes move into
                    // a new DynamicByteProvider so the user can change them; within AssignSession
                    // the following UpdateDisplay picks the provider.
                    if (!bBulkUpdating && (this.myControl.hexViewer.ByteProvider is StaticByteProvider))
                    {
                        byte[] currentBytes = this.myControl.hexViewer.ByteProvider.GetAllBytes();

                        // replace old ByteProvider with new one (StaticByteProvider doesn't support changing)
                        freeOldByteProvider();
                        var dbp = new DynamicByteProvider(currentBytes);
                        this.myControl.hexViewer.ByteProvider = dbp;
                        dbp.Changed += dynamicByteProvider_Changed;
                    }
                }
            }
        }

        /// <summary>
        /// Forgets the stored headers and body and removes the provider so the editor shows
        /// nothing; read-only mode is not changed.
        /// </summary>
        public void Clear()
        {
            m_Headers = null;
            m_entityBody = null;
            EnsureReady();
            freeOldByteProvider();
        }

        /// <summary>
        /// Scores 50 when the MIME type starts with application/octet-stream per OICStartsWith,
        /// e.g. "application/octet-stream; name=a" gives 50, and 0 for anything else.
        /// </summary>
        public override int ScoreForContentType(string sMIMEType)
        {
            if (sMIMEType.OICStartsWith("application/octet-stream"))
            {
                return 50;
            }
            return 0;
        }

        public override void ShowAboutBox()
        {
            EnsureReady();

            // Reads the hex control's assembly string, which requires the control built just
            // above.
            String sVer = myControl.hexViewer.GetType().Assembly.ToString();
            MessageBox.Show(String.Format("Standard.dll::HexResponseViewer\n\n" +
                "Be.HexEditor Control\n" +
                "http://sourceforge.net/projects/hexbox/\n{0}", sVer),
                "About Inspector");
        }

        public override void SetFontSize(float flSizeInPoints)
        {
            // Ignored while the control has not been created.
            if (myControl != null) myControl.SetFontSize(flSizeInPoints);
        }

        /// <summary>
        /// Does nothing unless the provider has unapplied changes. With headers shown, the parser's
        /// body start splits the bytes, and a failed search gives offset 0 so the whole array
        /// becomes body; e.g. 1200 bytes with the body at 200 give a 1000-byte body and headers
        /// parsed from the first 200 bytes. When header parsing throws, the user sees a message box
        /// and the earlier headers stay while the new body is kept. The final UnsetDirtyFlag stops
        /// the same edits from being split twice.
        /// </summary>
        private void _UpdateFieldsIfDirty()
        {
            if (!bDirty)
                return;

            // get bytes
            byte[] toSplit = myControl.hexViewer.GetAllBytes();

            // split bytes into header, body
            if (_bShowHeaders)
            {
                int headLen;
                int bodyStartsAtOffset;
                HTTPHeaderParseWarnings oWarns;

                if (!Parser.FindEntityBodyOffsetFromArray(toSplit, out headLen, out bodyStartsAtOffset, out oWarns))
                    bodyStartsAtOffset = 0;

                // allocate arrays
                int bodyLength = toSplit.Length - bodyStartsAtOffset;
                m_entityBody = new byte[bodyLength];

                // copy bytes to body array
                Buffer.BlockCopy(toSplit, bodyStartsAtOffset, m_entityBody, 0, bodyLength);

                // try to parse the new headers and save them when successfully parsed
                try
                {
                    m_Headers = Parser.ParseResponse(CONFIG.oHeaderEncoding.GetString(toSplit, 0, bodyStartsAtOffset));
                }
                catch (Exception exParseHeader)
                {
                    // notify the user
                    String sMsg = String.Format("{0}\n\n{1}", exParseHeader.Message, exParseHeader.StackTrace);
                    MessageBox.Show(sMsg, "Unable to parse headers");
                }
            }
            else
            {
                m_entityBody = toSplit;
            }

            UnsetDirtyFlag();
        }

        #region IResponseInspector members

        /// <summary>
        /// The getter first folds pending edits into m_entityBody; the setter stores the array and
        /// redraws.
        /// </summary>
        public byte[] body
        {
            get
            {
                EnsureReady();
                _UpdateFieldsIfDirty();

                return m_entityBody;
            }
            set
            {
                EnsureReady();
                m_entityBody = value;

                UpdateDisplay();
            }
        }

        /// <summary>
        /// The getter folds in pending edits as well; the setter only stores the headers, which
        /// appear after the next body set or UpdateDisplay.
        /// </summary>
        public HTTPResponseHeaders headers
        {
            get
            {
                EnsureReady();
                _UpdateFieldsIfDirty();
                return m_Headers;
            }
            set
            {
                m_Headers = value;
            }
        }

        #endregion IResponseInspector members

        #region IBaseInspector members

        /// <summary>
        /// False without a control or provider; otherwise the provider's own report of unapplied
        /// changes.
        /// </summary>
        public bool bDirty
        {
            get
            {
                if (myControl == null)
                    return false;
                if (myControl.hexViewer.ByteProvider == null)
                    return false;
                return this.myControl.hexViewer.ByteProvider.HasChanges();
            }
        }

        /// <summary>
        /// Applying the provider's changes is what makes bDirty read false afterwards; false is
        /// returned when there is no provider.
        /// </summary>
        public override bool UnsetDirtyFlag()
        {
            if (myControl.hexViewer.ByteProvider != null)
            {
                myControl.hexViewer.ByteProvider.ApplyChanges();
                return true;
            }
            return false;
        }

        #endregion IBaseInspector members

        /// <summary>
        /// Builds the editor the first time it is needed, after repainting the placeholder so it
        /// shows during construction. Setting Checked after subscribing may fire the handler and
        /// UpdateDisplay, which is fine because myControl is already set.
        /// </summary>
        private void EnsureReady()
        {
            if (myControl != null)
                return;

            lblLoading.Refresh();
            myControl = new HexBoxView(this);
            myControl.tsmiShowHeaders.CheckedChanged += tsmiShowHeaders_CheckedChanged;
            myControl.tsmiShowHeaders.Checked = _bShowHeaders;
            myControl.hexViewer.HeaderColor = CONFIG.GetColor("fiddler.inspectors.ResponseHexView.HeaderColor", Color.Green);

            myTabPage.Controls.Add(myControl);
            myControl.Dock = DockStyle.Fill;
            myControl.UpdateBytesPerLine();
            lblLoading.Visible = false;
        }

        /// <summary>
        /// The saved preference applies to later instances too; rebuilding adds or removes the
        /// header bytes from the view.
        /// </summary>
        private void tsmiShowHeaders_CheckedChanged(object sender, EventArgs e)
        {
            // set local preference to render it and save it
            _bShowHeaders = myControl.tsmiShowHeaders.Checked;
            FiddlerApplication.Prefs.SetBoolPref("fiddler.inspectors.ResponseHexView.ShowHeaders", _bShowHeaders);

            // update display if we are not yet bulk updating
            if (!bBulkUpdating)
                UpdateDisplay();
        }
    }
}
