/*
 * Two read-only inspectors show an HTTP request body or response body as an XML tree. Each one
 * owns a single XMLView that fills its tab. The host is expected to assign headers before body,
 * because the body setter reads the stored headers to pick a text encoding before parsing with
 * XmlDocument and passing the result to XMLView.SetXML. For responses, those headers also decide
 * whether transfer or content encoding is undone first. A null, empty or unparsable body clears
 * the view, and only the response viewer shows the parse error text.
 */
using System;
using System.Drawing;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using Fiddler;

namespace Standard
{
	/// <summary>
	/// This is the XML Viewer for Requests
	/// This file also includes the Response viewer
	/// </summary>
	public sealed class XMLRequestViewer : Inspector2, IRequestInspector2
	{
		private XMLView myControl;
        private HTTPRequestHeaders oHeaders;
        /// <summary>
        /// Holds the encoding picked from the headers and body on the last assignment; Clear resets
        /// it to null.
        /// </summary>
        private Encoding oEncoding;

		public XMLRequestViewer()
		{
			myControl = new XMLView();
		}

		public override int GetOrder()
		{
			return 110;
		}

		public override void AddToTab(TabPage o)
		{
			o.Text = "XML";
			o.Controls.Add(myControl);
			o.Controls[0].Dock = DockStyle.Fill;
		}
        /// <summary>
        /// Only stores the headers for the next body assignment; the getter does not hand them
        /// back.
        /// </summary>
        public HTTPRequestHeaders headers
        {
            get { return null;  }
            set { oHeaders = value; }
        }

        public bool bDirty
        {
            get { return false; }
        }

        /// <summary>
        /// Always reports read-only, and any assignment is ignored.
        /// </summary>
        public bool bReadOnly { get { return true; } set { } }

		public byte[] body
		{
			get 
			{
                return null;
			}
			set
			{
                if (null == value || value.Length < 1) 
                {
                    Clear();
                    return;
                }

                try
                {
                    oEncoding = Utilities.getEntityBodyEncoding(oHeaders, value);
                    string sBody = Utilities.GetStringFromArrayRemovingBOM(value, oEncoding);

                    XmlDocument xdXML = new XmlDocument();
					// A null resolver keeps LoadXml from fetching external DTDs or entities that
					// the body refers to.
					xdXML.XmlResolver = null;
					xdXML.LoadXml(sBody);
                    myControl.SetXML(xdXML);
                }
                catch (Exception)
                {
                    // Any encoding or parse failure leaves an empty tree; unlike the response
                    // viewer, no message is shown.
                    Clear();
                    return;
                }
			}
		}

		public void Clear()
		{
            myControl.Clear();
            // Because the headers are dropped here, a body that arrives after an empty or failed
            // one is handled with null headers unless the host sets headers again.
            oHeaders = null;
            oEncoding = null;
		}

        public override int ScoreForContentType(string sMIMEType)
        {
            // String.Contains is ordinal and case-sensitive, so "application/atom+xml" scores 55
            // but "text/XML" scores -1.
            if (sMIMEType.Contains("xml")) return 55;
            return -1;
        }

        public override void SetFontSize(float flSizeInPoints)
        {
            if (null != myControl)
            {
                // Keeps the tree's font family and changes only its size.
                myControl.tvXML.Font = new Font(myControl.tvXML.Font.FontFamily, flSizeInPoints);
            }
        }
	}

    /// <summary>
    /// This is the XML Viewer for Responses
    /// </summary>
    public sealed class XMLResponseViewer : Inspector2, IResponseInspector2
    {
        private XMLView myControl;
        private HTTPResponseHeaders oHeaders;
        private Encoding oEncoding;

        public XMLResponseViewer()
        {
            myControl = new XMLView();
        }

        public override int GetOrder()
        {
            return 110;
        }

        public override void AddToTab(TabPage o)
        {
            o.Text = "XML";
            o.Controls.Add(myControl);
            o.Controls[0].Dock = DockStyle.Fill;
        }
        /// <summary>
        /// Stored for the body setter, which needs them both to decide on decoding and to detect
        /// the text encoding.
        /// </summary>
        public HTTPResponseHeaders headers
        {
            get { return null; }
            set { oHeaders = value; }
        }

        public bool bDirty
        {
            get { return false; }
        }

        public bool bReadOnly { get { return true; } set { } }

        public byte[] body
        {
            get
            {
                return null;
            }
            set
            {
                if (null == value || value.Length < 1)
                {
                    Clear();
                    return;
                }

                try
                {
                    // Encoded bodies are decoded only when they are small or declared as XML. A
                    // 20000-byte gzip body with Content-Type text/plain is cleared without
                    // parsing, while the same body labelled application/xml, or any encoded body
                    // under 16000 bytes, is decoded first.
                    if ((null != oHeaders) && (oHeaders.Exists("Transfer-Encoding") || oHeaders.Exists("Content-Encoding")))
                    {
                        if (value.Length < 16000 || oHeaders.ExistsAndContains("Content-Type", "xml"))
                        {
                            // value is reassigned only after utilDecodeHTTPBody returns; if
                            // decoding throws, the exception is swallowed and parsing goes on with
                            // the bytes as received.
                            byte[] oTemp = Utilities.Dupe(value);
                            try
                            {
                                Utilities.utilDecodeHTTPBody(oHeaders, ref oTemp);
                                value = oTemp;
                            }
                            catch                            {                            }
                        }
                        else
                        {
                            Clear();
                            return;
                        }
                    }

                    // When decoding succeeded, the encoding is chosen from the decoded bytes.
                    oEncoding = Utilities.getEntityBodyEncoding(oHeaders, value);
                    string sBody = Utilities.GetStringFromArrayRemovingBOM(value, oEncoding);

                    XmlDocument xdXML = new XmlDocument();
                    xdXML.XmlResolver = null;
                    xdXML.LoadXml(sBody);
                    myControl.SetXML(xdXML);
                }
                catch (Exception e)
                {
                    Clear();
                    // ShowError must come after Clear, because Clear itself blanks the error
                    // label.
                    myControl.ShowError(e.Message);
                    return;
                }
            }
        }

        public void Clear()
        {
            myControl.Clear();
            oHeaders = null;
            oEncoding = null;
        }

        public override int ScoreForContentType(string sMIMEType)
        {
            if (sMIMEType.Contains("xml")) return 55;
            return -1;
        }

        public override void SetFontSize(float flSizeInPoints)
        {
            if (null != myControl)
            {
                myControl.tvXML.Font = new Font(myControl.tvXML.Font.FontFamily, flSizeInPoints);
            }
        }
    }
}
