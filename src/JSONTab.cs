/*
 * Shows HTTP request and response bodies, and WebSocket message payloads, as a read-only JSON or
 * BSON tree in a JSONView control. The host assigns headers and then body, and the body setter
 * reads the cached headers to decide how to decode. Bodies with transfer or content encoding are
 * decoded when small or typed as JSON, BSON or script, and header-less payloads get a gzip/deflate
 * attempt. Whatever survives goes to the view as BSON when it looks like BSON, otherwise as text.
 * Clear resets the view and forgets the cached headers and encoding.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Web;

using Fiddler;

using System.Drawing;
using Fiddler.WebFormats;

namespace Standard
{
    public sealed class JSONRequestViewer : Inspector2, IRequestInspector2
    {
        /// <summary>
        /// One view per inspector instance, created in the constructor and added to a tab page by
        /// AddToTab.
        /// </summary>
        private JSONView myControl;
        public JSONRequestViewer()
        {
            myControl = new JSONView();
        }

        public override int GetOrder()
        {
            return 100;
        }

        /// <summary>
        /// The page starts empty, so Controls[0] is the view just added and is docked to fill the
        /// tab.
        /// </summary>
        public override void AddToTab(TabPage o)
        {
            o.Text = "JSON";
            o.Controls.Add(myControl);
            o.Controls[0].Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Cached by the headers setter for the next body assignment, so headers must be set before
        /// body; Clear and every failed or empty body reset it to null.
        /// </summary>
        private HTTPRequestHeaders oHeaders;
        private Encoding oEncoding;

        /// <summary>
        /// In effect write-only: the getter always returns null and the setter only caches the
        /// value.
        /// </summary>
        public HTTPRequestHeaders headers
        {
            get { return null; }
            set { oHeaders = value; }
        }

        public bool bDirty
        {
            get { return false; }
        }


        public byte[] body
        {
            get { return null; }
            set
            {
                // A null or empty body blanks the view and also drops the cached headers.
                if (value == null || value.Length < 1)
                {
                    Clear();
                    return;
                }

                // Example: a 50000-byte body with Content-Encoding and Content-Type
                // application/json is decoded, while the same body at 20000 bytes is decoded
                // whatever its type.
                try
                {
                    // Tolerate badly encoded HTTP bodies.
                    if (null != oHeaders && ((oHeaders.Exists("Transfer-Encoding") || oHeaders.Exists("Content-Encoding"))
                        && (value.Length < 32000 || oHeaders.ExistsAndContains("Content-Type", "application/bson") || oHeaders.ExistsAndContains("Content-Type", "application/json") || oHeaders.ExistsAndContains("Content-Type", "javascript"))))
                    {
                        byte[] oD = Utilities.Dupe(value);
                        // Decoding works on oD, and value is replaced only if the call returns
                        // without throwing, so a failed decode shows the bytes as received.
                        try
                        {
                            Fiddler.Utilities.utilDecodeHTTPBody(oHeaders, ref oD);
                            value = oD;
                        }
                        catch { }
                    }
                    else if (null == oHeaders)
                    {
                        // Let's try to uncompress for a WebSocket message.
                        byte[] oD = Utilities.Dupe(value);
                        try
                        {
                            // With no headers, gzip and deflate are tried by passing a header line
                            // naming them; if this throws, the raw payload is shown.
                            Fiddler.Utilities.DecodeBytes(ref oD, "Content-Encoding: GZIP, Deflate", false);
                            value = oD;
                        }
                        catch { }
                    }
                    else if (value.Length >= 32000 && (oHeaders.Exists("Transfer-Encoding") || oHeaders.Exists("Content-Encoding")))
                    {
                        // Reached only when a body of 32000 bytes or more carries an encoding
                        // header but no JSON, BSON or script type, so it was not decoded. A
                        // 40000-byte body with no encoding header is still shown.
                        Clear();
                        return;
                    }

                    // BSON is tested first because its binary layout would not read as text.
                    if (BSON.LooksLikeBSON(value))
                        myControl.SetBSON(value);
                    else
                    {
                        // The encoding comes from the headers and the bytes; oHeaders can be null
                        // here when the header-less branch ran.
                        oEncoding = Fiddler.Utilities.getEntityBodyEncoding(oHeaders, value);
                        string sBody = Fiddler.Utilities.GetStringFromArrayRemovingBOM(value, oEncoding);
                        myControl.SetJSON(sBody);
                    }

                }
                catch (Exception)
                {
                    // Any failure while decoding or rendering leaves an empty view rather than a
                    // partial one.
                    Clear();
                }
            }
        }

        /// <summary>
        /// Resets the view and both cached fields, so the next body is read with no headers unless
        /// they are assigned again.
        /// </summary>
        public void Clear()
        {
            myControl.Clear();
            oHeaders = null;
            oEncoding = null;
        }

        /// <summary>
        /// Both viewers rank MIME types the same way, by delegating to JSONView.
        /// </summary>
        public override int ScoreForContentType(string sMIMEType)
        {
            return JSONView.ScoreForMIME(sMIMEType);
        }

        /// <summary>
        /// Only the size changes; the tree keeps its current font family.
        /// </summary>
        public override void SetFontSize(float flSizeInPoints)
        {
            if (null != myControl)
                myControl.tvJSON.Font = new Font(myControl.tvJSON.Font.FontFamily, flSizeInPoints);
        }

        /// <summary>
        /// Always true; assignments are ignored, so the body can never be edited here.
        /// </summary>
        public bool bReadOnly
        {
            get { return true; }
            set { }
        }
    }



    /// <summary>
    /// Same decode-and-display logic as the request viewer, typed for response headers, plus a
    /// WebSocket entry point.
    /// </summary>
    public sealed class JSONResponseViewer : Inspector2, IResponseInspector2, IWSMInspector
    {
        private JSONView myControl;

        public JSONResponseViewer()
        {
            myControl = new JSONView();
        }

        public override int GetOrder()
        {
            return 100;
        }

        public override void AddToTab(TabPage o)
        {
            o.Text = "JSON";
            o.Controls.Add(myControl);
            o.Controls[0].Dock = DockStyle.Fill;
        }

        public void AssignMessage(WebSocketMessage oWSM)
        {
            // WebSocket payloads reuse the body setter. Headers of an earlier response are dropped
            // first, so they reach the header-less branch.
            oHeaders = null;
            body = oWSM.PayloadAsBytes();
        }

        private HTTPResponseHeaders oHeaders;
        private Encoding oEncoding;

        public HTTPResponseHeaders headers
        {
            get { return null; }
            set { oHeaders = value; }
        }

        public bool bDirty
        {
            get { return false; }
        }


        public byte[] body
        {
            get { return null; }
            set
            {
                if (value == null || value.Length < 1)
                {
                    Clear();
                    return;
                }

                try
                {
                    // Let's try to uncompress badly encoded HTTP bodies.
                    if (null != oHeaders && ((oHeaders.Exists("Transfer-Encoding") || oHeaders.Exists("Content-Encoding"))
                        && (value.Length < 32000 || oHeaders.ExistsAndContains("Content-Type", "application/bson") || oHeaders.ExistsAndContains("Content-Type", "application/json") || oHeaders.ExistsAndContains("Content-Type", "javascript"))))
                    {
                        // As in the request viewer, the body is replaced only if decoding returns
                        // without throwing.
                        byte[] oD = Utilities.Dupe(value);
                        try
                        {
                            Fiddler.Utilities.utilDecodeHTTPBody(oHeaders, ref oD);
                            value = oD;
                        }
                        catch { }
                    }
                    else if (null == oHeaders)
                    {
                        // Let's try to uncompress for a WebSocket message.
                        byte[] oD = Utilities.Dupe(value);
                        try
                        {
                            Fiddler.Utilities.DecodeBytes(ref oD, "Content-Encoding: GZIP, Deflate", false);
                            value = oD;
                        }
                        catch { }
                        
                    }
                    else if (value.Length >= 32000 && (oHeaders.Exists("Transfer-Encoding") || oHeaders.Exists("Content-Encoding")))
                    {
                        // A large encoded body whose type is not JSON, BSON or script is never
                        // decoded or shown.
                        Clear();
                        return;
                    }

                    if (BSON.LooksLikeBSON(value))
                        myControl.SetBSON(value);
                    else
                    {
                        oEncoding = Fiddler.Utilities.getEntityBodyEncoding(oHeaders, value);
                        string sBody = Fiddler.Utilities.GetStringFromArrayRemovingBOM(value, oEncoding);
                        myControl.SetJSON(sBody);
                    }
                }
                catch (Exception)
                {
                    // A failure at any step blanks the view and drops the cached headers and
                    // encoding.
                    Clear();
                }
            }
        }

        /// <summary>
        /// Called on empty input, on failure and on oversized encoded bodies, so cached headers
        /// never carry over from those cases.
        /// </summary>
        public void Clear()
        {
            myControl.Clear();
            oHeaders = null;
            oEncoding = null;
        }

        public override int ScoreForContentType(string sMIMEType)
        {
            return JSONView.ScoreForMIME(sMIMEType);
        }

        /// <summary>
        /// The null check allows for the view being absent; the constructor always creates it.
        /// </summary>
        public override void SetFontSize(float flSizeInPoints)
        {
            if (null != myControl)
                myControl.tvJSON.Font = new Font(myControl.tvJSON.Font.FontFamily, flSizeInPoints);
        }

        /// <summary>
        /// Fixed at true; the setter ignores its value.
        /// </summary>
        public bool bReadOnly
        {
            get { return true; }
            set { }
        }
    }
}
