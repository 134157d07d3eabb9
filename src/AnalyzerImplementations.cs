using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using Fiddler;

namespace Standard
{
  /// <summary>
  /// Response inspector that reports the authentication challenges a server or proxy sent back; it
  /// only displays text and ignores any body assigned to it.
  /// </summary>
  public sealed class AuthChallengeAnalyzer : Inspector2, IResponseInspector2
	{
    /// <summary>
    /// Created in AddToTab and null until then, so Clear and the headers setter depend on AddToTab
    /// having run first.
    /// </summary>
    private AnalyzerViewer myControl;

    /// <summary>
    /// Always reports read-only; assignments are ignored because the view only displays analysis.
    /// </summary>
    public bool bReadOnly { get { return true; } set { } }

    public override int GetOrder()
    {
      // Sort position of this tab among the inspectors; the reply analyzer uses the same value.
      return 65;
    }

    public void Clear() { myControl.txtAnalysis.Clear(); } 

    public AuthChallengeAnalyzer() 
		{
		}

    /// <summary>
    /// Builds one report paragraph for a single challenge header. Values made of a scheme and a
    /// payload, such as NTLM or Negotiate followed by a space and base64, are decoded and dumped in
    /// hex. Payloads that begin with the fixed NTLM base64 prefix are then parsed as a Type2NTLM
    /// challenge, and other Negotiate payloads are labelled Kerberos. Anything else, including a
    /// bare scheme like "NTLM" (length 4), falls through to a one-line echo of the raw value.
    /// </summary>
    private static string DescribeChallenge(string sAuthFor, string sValue)
    {
      // Requires a space after the first character and more than 9 characters, so a scheme with no
      // token skips decoding entirely.
      if (sValue.IndexOf(" ") > 0 && sValue.Length > 9)
      {
        if ((sValue.OICStartsWith("NTLM")) || (sValue.OICStartsWith("Negotiate")))
        {
          // Splits at the first space: the scheme name goes into the heading and the remainder is
          // treated as base64.
          string sAuthType = sValue.Substring(0, sValue.IndexOf(" "));
          string sContent = sValue.Substring(sValue.IndexOf(" ") + 1);
          byte[] arrAuth;
          try
          {
              // Invalid base64 throws here and is reported as undecodable, so the exception does
              // not reach the inspector.
              arrAuth = Convert.FromBase64String(sContent);  // type2 
          }
          catch
          {
            return String.Format("{0} Header is present, but embedded data cannot be decoded.\r\n{1}\r\n\r\n", sAuthFor, sValue);
          }

          // The prefix test runs on the base64 text, not on the decoded bytes; any other payload
          // is shown only as a hex dump.
          if (!sContent.StartsWith("TlRMTVNT"))
          {
            return string.Format("{0} Header ({1}) appears to be a Kerberos reply:\n{2}\n\n", sAuthFor, sAuthType, Utilities.ByteArrayToHexView(arrAuth, 16, arrAuth.Length));
          }

          string sHeader = String.Format("{0} Header is present: {1}\n{2}\n\n", sAuthFor, sAuthType, Utilities.ByteArrayToHexView(arrAuth, 16, arrAuth.Length));
          Type2NTLM NTLM = new Type2NTLM();
          // A parse failure still returns the heading and hex dump, followed by a note that the
          // challenge is malformed.
          try
          {
            NTLM.Parse(arrAuth);
            sHeader += NTLM.ToString();
          }
          catch
          {
            sHeader += "Challenge doesn't appear to be well formed.\r\n";
          }
          return sHeader;
        }
      }

      return String.Format("{0} Header is present: {1}\n\n", sAuthFor, sValue);
    }

    /// <summary>
    /// Rebuilds the whole report whenever headers are assigned, and a null value just leaves the
    /// box empty. The getter returns null because this inspector never edits headers.
    /// </summary>
    public HTTPResponseHeaders headers 
		{
      get { return null;  }
      set
      {
        myControl.txtAnalysis.Clear();
        if (value == null)
        {
          return;
        }

        StringBuilder oSB = new StringBuilder();
        // Tracks whether each header kind was seen, so that a 'not present' line can be added for
        // each one that is missing.
        bool bProxyAuthenticate=false, bWWWAuthenticate=false;

        // Every matching header gets its own paragraph, so repeated challenges (for example both
        // NTLM and Negotiate) all appear, in header order.
        foreach(HTTPHeaderItem hdr in value)
        {
          if (hdr.Name.OICEquals("Proxy-Authenticate"))
          {
            bProxyAuthenticate = true;
            oSB.Append(DescribeChallenge(hdr.Name, hdr.Value));
          }
          else if (hdr.Name.OICEquals("WWW-Authenticate"))
          {
            bWWWAuthenticate = true;
            oSB.Append(DescribeChallenge(hdr.Name, hdr.Value));
          }
        }

        if (!bProxyAuthenticate)
        {
          // Inserted at the start so the missing-proxy notice leads the report, while the
          // missing-server notice below goes at the end.
          oSB.Insert(0, "No Proxy-Authenticate Header is present.\r\n\r\n");
        }

        if (!bWWWAuthenticate)
        {
          oSB.Append("No WWW-Authenticate Header is present.\r\n\r\n");
        }

        myControl.txtAnalysis.Text = oSB.ToString();
      }
    }

    /// <summary>
    /// The body is ignored; the analysis depends only on headers.
    /// </summary>
    public byte[] body 
		{
      get { return null; }
      set
      {
      }
    }
    
		public bool bDirty
		{
			get { return false;	}
		}

    /// <summary>
    /// Skips the resize when the tab has not been built yet.
    /// </summary>
    public override void SetFontSize(float flSizeInPoints)
    {
      if (myControl != null)
      {
        myControl.txtAnalysis.Font = new System.Drawing.Font(myControl.txtAnalysis.Font.FontFamily, flSizeInPoints);
      }
    }

    /// <summary>
    /// Builds the viewer, switches it to a monospace font so the hex dumps line up, and fills the
    /// tab page with it.
    /// </summary>
    public override void AddToTab(System.Windows.Forms.TabPage o) 
		{
      myControl = new AnalyzerViewer(this); 
      myControl.txtAnalysis.Font = new Font("Lucida Console", CONFIG.flFontSize);
      o.Text = "Auth";
      o.Controls.Add(myControl);
      o.Controls[0].Dock = DockStyle.Fill;
		}
  }

  /// <summary>
  /// Request inspector that mirrors AuthChallengeAnalyzer, but for the credentials a client sends
  /// back; it also decodes Basic credentials.
  /// </summary>
  public sealed class AuthReplyAnalyzer : Inspector2, IRequestInspector2
  {
    private AnalyzerViewer myControl;

    public AuthReplyAnalyzer() { }

    public bool bReadOnly { get { return true; } set { } }

    public override int GetOrder()
    {
      return 65;
    }

    public void Clear() { myControl.txtAnalysis.Clear(); }

    /// <summary>
    /// Follows the same decoding path as DescribeChallenge, except that the NTLM message is chosen
    /// by the byte at offset 8 of the decoded payload. A 1 there parses as Type1NTLM, a 3 as
    /// Type3NTLM, and any other value is reported as malformed. Basic values are decoded to their
    /// user:password text, and all other values are echoed unchanged.
    /// </summary>
    private static string DescribeAuthResponse(string sAuthFor, string sValue)
    {
      if (sValue.IndexOf(" ") > 0 && sValue.Length > 9)
      {
        if ((sValue.OICStartsWith("NTLM")) || (sValue.OICStartsWith("Negotiate")))
        {
          string sAuthType = sValue.Substring(0, sValue.IndexOf(" "));
          string sContent = sValue.Substring(sValue.IndexOf(" ") + 1);

          byte[] arrAuth;
          try
          {
            arrAuth = Convert.FromBase64String(sContent);
          }
          catch 
          {
            return String.Format("{0} Header is present, but embedded data cannot be decoded.\r\n{1}\r\n\r\n", sAuthFor, sValue);
          }

          if (!sContent.StartsWith("TlRMTVNT"))
          {
            return string.Format("{0} Header ({1}) appears to contain a Kerberos ticket:\n{2}\n\n", sAuthFor, sAuthType, Utilities.ByteArrayToHexView(arrAuth, 16, arrAuth.Length));
          }

          string sHeader = String.Format("{0} Header is present: {1}\n{2}\n\n", sAuthFor, sAuthType, Utilities.ByteArrayToHexView(arrAuth, 16, arrAuth.Length));

          // Byte 8 is read next, so payloads of 8 bytes or fewer return only the heading and hex
          // dump.
          if (arrAuth.Length <= 8) return sHeader;

          if (1 == arrAuth[8])
          {
            try
            {
              Type1NTLM NTLM = new Type1NTLM();
              NTLM.Parse(Convert.FromBase64String(sContent));
              sHeader += NTLM.ToString();
            }
            catch
            {
              sHeader += "Response to Challenge doesn't appear to be well formed.\r\n";
            }
          }
          else if (3 == arrAuth[8])
          {
            try
            {
              Type3NTLM NTLM = new Type3NTLM();
              NTLM.Parse(Convert.FromBase64String(sContent));
              sHeader += NTLM.ToString();
            }
            catch
            {
              sHeader += "Response to Challenge doesn't appear to be well formed.\r\n";
            }
          }
          else
          {
            sHeader += "Response to Challenge doesn't appear to be well formed.\r\n";
          }
          return sHeader;
        }
      }

      // Reached for non-NTLM schemes and for NTLM or Negotiate values too short to pass the check
      // above; the trailing space in the prefix keeps a bare "Basic" out.
      if (sValue.OICStartsWith("Basic "))
      {
        string sContent;
        byte[] arrAuth;
        try
        {
          // The Substring call sits inside the try, so a bad or empty token is reported with the
          // same undecodable message.
          sContent = sValue.Substring(sValue.IndexOf(" ") + 1);
          arrAuth = Convert.FromBase64String(sContent);
        }
        catch
        {
          return String.Format("{0} Header is present, but embedded data cannot be decoded.\r\n{1}\r\n\r\n", sAuthFor, sValue);
        }
        // Decodes with the system default code page, so non-ASCII credentials show as that code
        // page renders them.
        return String.Format("{0} Header is present: {1}\nDecoded Username:Password= {2}\n\n",sAuthFor, sValue, System.Text.Encoding.Default.GetString(arrAuth));
      }

      return String.Format("{0} Header is present: {1}\n\n", sAuthFor, sValue);
    }

    /// <summary>
    /// Same flow as the challenge analyzer's headers setter, with the Proxy-Authorization notice
    /// placed first and the Authorization notice last.
    /// </summary>
    public HTTPRequestHeaders headers
    {
      get { return null; }
      set
      {
        myControl.txtAnalysis.Clear();
        if (value == null)
        {
          return;
        }

        StringBuilder oSB = new StringBuilder();
        bool bProxyAuthorization = false;
        bool bAuthorization = false;

        foreach (HTTPHeaderItem hdr in value)
        {
          if (hdr.Name.OICEquals("Proxy-Authorization"))
          {
            bProxyAuthorization = true;
            oSB.Append(DescribeAuthResponse(hdr.Name, hdr.Value));
          }
          else if (hdr.Name.OICEquals("Authorization"))
          {
            bAuthorization = true;
            oSB.Append(DescribeAuthResponse(hdr.Name, hdr.Value));
          }
        }

        if (!bProxyAuthorization)
        {
          oSB.Insert(0, "No Proxy-Authorization Header is present.\r\n\r\n");
        }

        if (!bAuthorization)
        {
          oSB.Append("No Authorization Header is present.\r\n\r\n");
        }

        myControl.txtAnalysis.Text = oSB.ToString();
      }
    }

    public byte[] body
    {
      get { return null; }
      set
      {
      }
    }

    public bool bDirty
    {
      get { return false; }
    }

    public override void SetFontSize(float flSizeInPoints)
    {
      if (myControl != null)
      {
        myControl.txtAnalysis.Font = new System.Drawing.Font(myControl.txtAnalysis.Font.FontFamily, flSizeInPoints);
      }
    }

    public override void AddToTab(System.Windows.Forms.TabPage o)
    {
      myControl = new AnalyzerViewer(this);
      myControl.txtAnalysis.Font = new Font("Lucida Console", CONFIG.flFontSize);
      o.Text = "Auth";
      o.Controls.Add(myControl);
      o.Controls[0].Dock = DockStyle.Fill;
    }
  }

  /// <summary>
  /// Response inspector that explains whether a response may be cached, for how long, and how it
  /// can be revalidated.
  /// </summary>
  public sealed class CachingAnalyzer : Inspector2, IResponseInspector2
	{
    private AnalyzerViewer myControl;
    private bool bIsHTTPS = false;

    public CachingAnalyzer() 
		{
		}

    /// <summary>
    /// Entry point when a full session is available: clears the box, adds META tag findings for
    /// HTML bodies, then appends the header analysis using the session's URL.
    /// </summary>
    public override void AssignSession(Session oSession)
    {
      myControl.txtAnalysis.Clear();
      // Without response headers nothing is analysed and the box stays empty.
      if ((null == oSession.oResponse) || (null == oSession.oResponse.headers)) return;

      // Must be stored before EvaluateHeadersForCachingInfo runs, since that method reads the
      // field rather than taking a parameter.
      bIsHTTPS = oSession.isHTTPS;

      HTTPResponseHeaders oRH = oSession.oResponse.headers;

      // Only HTML responses with a non-empty body are scanned for META tags.
      if (oRH.ExistsAndContains("Content-Type", "html") && !Fiddler.Utilities.IsNullOrEmpty(oSession.responseBodyBytes))
      {
        string sMetaContent=string.Empty;
        string sPageResponseString = oSession.GetResponseBodyAsString();
        // Captures the text after content= up to the next double quote; the greedy .* lets a match
        // span across tags, and only the first match is reported.
        Regex oMetaExpires = new Regex(@"<meta\s.*http-equiv.*expires.*content\s*=\s*[""]?(?<theExpires>[^\""]*)", RegexOptions.IgnoreCase);
        Match mMetaMatch = oMetaExpires.Match(sPageResponseString);
        if (mMetaMatch.Success && null!= mMetaMatch.Groups["theExpires"])
        {
          sMetaContent = mMetaMatch.Groups["theExpires"].Value;
        }
        if (!string.IsNullOrEmpty(sMetaContent))
        {
          myControl.txtAnalysis.AppendText(string.Format("This response is HTML and contained a META HTTP-EQUIV Expires element: {0}\n\n", sMetaContent));
        }

        sMetaContent = null;
        Regex oMetaPragma = new Regex(@"<meta\s.*http-equiv.*pragma.*content\s*=\s*[""]?(?<thePragma>[^\""]*)", RegexOptions.IgnoreCase);
        mMetaMatch = oMetaPragma.Match(sPageResponseString);
        if (mMetaMatch.Success && null!= mMetaMatch.Groups["thePragma"])
        {
          sMetaContent = mMetaMatch.Groups["thePragma"].Value;
        }
        if (!string.IsNullOrEmpty(sMetaContent))
        {
          // Only an exact no-cache, ignoring surrounding whitespace and case, is reported as the
          // supported directive.
          if (string.Equals(sMetaContent.Trim(), "no-cache", StringComparison.OrdinalIgnoreCase))
          {
            myControl.txtAnalysis.AppendText("This response is HTML and contained a META HTTP-EQUIV Pragma directive: no-cache\n\n");
          }
          else
          {
            myControl.txtAnalysis.AppendText(string.Format("This response is HTML and contained an unsupported META HTTP-EQUIV Pragma directive: {0}\n\n", sMetaContent));
          }
        }
      }

      myControl.txtAnalysis.AppendText(this.EvaluateHeadersForCachingInfo(oRH, oSession.fullUrl));

    }

    public bool bReadOnly { get { return true; } set { } }

    public override int GetOrder()
    {
      return 70;
    }

    /// <summary>
    /// Also resets the HTTPS flag, so the next analysis does not inherit the previous session's
    /// scheme.
    /// </summary>
    public void Clear() 
    {
      myControl.txtAnalysis.Clear();
      bIsHTTPS = false;
    } 


    /// <summary>
    /// Produces the caching report for a set of response headers; it is public, and the headers
    /// setter also calls it with an empty URL. The text opens with a status-code line, then each
    /// caching header that is present adds a block. ExplicitCacheTime records whether Expires,
    /// no-store, no-cache or max-age fixed the lifetime, which decides whether heuristic expiration
    /// from Last-Modified is explained. RevalidationTokenSpecified records whether a usable ETag or
    /// Last-Modified exists, for the closing conditional-revalidation warning.
    /// </summary>
    public string EvaluateHeadersForCachingInfo(HTTPResponseHeaders oRH, string sURI)
    {
      if (null == oRH) return string.Empty;

      System.Text.StringBuilder oSB = new System.Text.StringBuilder(512);

      // 200, 206, 301, 308 are cacheable by default
      // 302, 303, 307 are cacheable *if* explicit max-age is provided
      switch (oRH.HTTPResponseCode)
      {
        case 200:
        case 206:
        case 301:
        case 308:
          oSB.AppendFormat("HTTP/{0} responses are cacheable by default, unless Expires, Pragma, or Cache-Control headers are present and forbid caching.\r\n", oRH.HTTPResponseCode);
          break;
        case 302:
        case 303:
        case 307:
          oSB.AppendFormat("HTTP/{0} responses are cacheable *if* Expires or Cache-Control headers are present, allow caching, and specify an explicit freshness lifetime.\r\n", oRH.HTTPResponseCode);
          break;
        case 304:
          oSB.AppendLine("This HTTP/304 response indicates that the existing cached response remains fresh. Cache-lifetime headers on a HTTP/304 response may be used to update the cached response's freshness.\r\n");
          break;
        default:
          oSB.AppendFormat("Under RFC2616, HTTP/{0} responses will not be cached regardless of what caching headers may be present.\r\n", oRH.HTTPResponseCode);
          break;

      }

      // Any Expires value counts, even one that cannot be parsed as a date.
      bool ExplicitCacheTime = false;
      string sValue = oRH["Expires"];
      if (string.Empty != sValue)
      {
        oSB.AppendFormat("HTTP/1.0 Expires Header is present: {0}\n\n", sValue);
        ExplicitCacheTime = true;
      }

      sValue = oRH["Pragma"];
      if (string.Empty != sValue)
      {
        oSB.AppendFormat("Legacy Pragma Header is present: {0}\n", sValue);
        // Case-insensitive exact comparison, so "no-cache, foo" triggers the warning while
        // "NO-CACHE" does not.
        if (string.Compare(sValue, "no-cache", true) != 0)
        {
          oSB.AppendLine("!! WARNING: IE supports only an EXACT match of \"Pragma: no-cache\". IE will ignore the Pragma header if any other values are present.");
        }

        // Reads the field set by AssignSession; through the headers setter the field is false, so
        // this warning always shows there.
        if (!bIsHTTPS)
        {
          oSB.AppendLine("!! WARNING: IE will only respect a Pragma: no-cache Response Header on a HTTPS response. Using this value on a HTTP response has no effect.");
        }
        oSB.AppendLine();
      }

      // Counts the separate header lines before they are merged below, because the browser
      // behaviour warned about depends on that count.
      int iCacheControlHeaders = oRH.FindAll("Cache-Control").Count;
      if (iCacheControlHeaders > 1)
      {
        oSB.AppendFormat("Found {0} Cache-Control headers. WARNING: IE8 and below ignore every other Cache-Control header (e.g. #2, #4, etc).\n\n", iCacheControlHeaders);
      }

      // All Cache-Control values are combined into one string, so directives are searched across
      // every header line.
      sValue = oRH.AllValues("Cache-Control");
      if (string.Empty != sValue)
      {
        oSB.AppendFormat("HTTP/1.1 Cache-Control Header is present: {0}\n", sValue);
        if (oRH.HTTPVersion != "HTTP/1.1")
        {
          oSB.AppendLine("\n!! WARNING: prior to IE9, no-cache and no-store directives are not respected on non-HTTP/1.1 responses.\n");
        }

        if (sValue.Contains(";"))
        {
          oSB.AppendLine("\n!! WARNING: Cache-Control directives should be delimited by commas, not semi-colons.\n");
        }

        // A non-null token value means the directive is present, whether or not it carries an
        // =value.
        if (Utilities.GetCommaTokenValue(sValue, "private") != null) { oSB.Append("\tprivate: This response MUST NOT be cached by a shared cache.\n"); }
        if (Utilities.GetCommaTokenValue(sValue, "public") != null) { oSB.Append("\tpublic: This response MAY be cached by any cache.\n"); }
        if (Utilities.GetCommaTokenValue(sValue, "no-store") != null) { oSB.Append("\tno-store: This response MUST NOT be stored in a cache.\n"); ExplicitCacheTime = true; }

        if (Utilities.GetCommaTokenValue(sValue, "post-check") != null)
        {
          if ("0" == Utilities.GetCommaTokenValue(sValue, "post-check"))
          {
            oSB.Append("\n\t!! WARNING: Do NOT set post-check=0.  This almost certainly doesn't do what you think it does.\n\tSee http://blogs.msdn.com/ieinternals/archive/2009/07/20/Using-post_2D00_check-and-pre_2D00_check-cache-directives.aspx\n\n");
          }
          oSB.Append("\tpost-check: This response may be rechecked after retrieval.\n");
        }

        // Compared to string.Empty rather than null, so only a bare no-cache matches here; a
        // no-cache that carries a value is not reported.
        if (string.Empty == Utilities.GetCommaTokenValue(sValue, "no-cache")) { ExplicitCacheTime = true; oSB.Append("\tno-cache: This response MUST NOT be reused without successful revalidation with the origin server.\n"); }

        string sMaxAge = Utilities.GetCommaTokenValue(sValue, "max-age");
        if (null != sMaxAge)
        {
          try
          {
            ExplicitCacheTime = true;
            // A non-numeric or out-of-range value throws and is caught below as a malformed
            // directive; ExplicitCacheTime is already set by then.
            Int64 intMaxAge = Int64.Parse(sMaxAge);
            // Picks the unit by size. A value of 90 is under 3600 and shows as 1.5 minutes, 7200
            // shows as 2 hours, and 1209600 is at least 604800 and shows as 14 days.
            if (intMaxAge < 1)
            {
              if (intMaxAge < 0)
              {
                oSB.AppendFormat("\tmax-age: The value is negative ({0} sec) which is forbidden under RFC2616. The client might expire the resource immediately, or might ignore this parameter.\n", intMaxAge);
              }
              else
              {
                oSB.Append("\tmax-age: This resource will expire immediately. (0 sec)\n");
              }
            }
            else if (intMaxAge < 3600) { oSB.AppendFormat("\tmax-age: This resource will expire in {0:#.##} minutes. [{1} sec]\n", (intMaxAge / 60f), intMaxAge); }
            else if (intMaxAge < 604800) { oSB.AppendFormat("\tmax-age: This resource will expire in {0:#.##} hours. [{1} sec]\n", (intMaxAge / 60f / 60f), intMaxAge); }
            else { oSB.AppendFormat("\tmax-age: This resource will expire in {0:#.##} days. [{1} sec]\n", (intMaxAge / 60f / 60f / 24f), intMaxAge); }

            // Checked after the unit text, so large values get both the duration and this warning.
            if (intMaxAge > Int32.MaxValue)
            {
              oSB.Append("\tmax-age: WARNING: values greater than (2^31) seconds are forbidden under RFC2616BIS and will be treated as immediately expired by IE8 and earlier.\n");
            }

            string sAge = oRH["Age"];
            if (string.Empty != sAge)
            {
              try
              {
                Int64 intAge = Int64.Parse(sAge);
                oSB.AppendFormat("\t+ This response's AGE header reports that this response is already {0} seconds old\n", intAge);
                // For example, max-age=600 with Age: 900 reports the response as already expired.
                if (intAge > intMaxAge)
                {
                  oSB.Append("\t+ This response has already EXPIRED because Age > MaxAge\n");
                }
              }
              catch
              {
                oSB.AppendFormat("\tAge header malformed: {0}\n\n", sAge);
              }
            }
          }
          catch
          {
            oSB.AppendFormat("\tmax-age directive malformed: {0}\n\n", sMaxAge);
          }
        }

        if (Utilities.GetCommaTokenValue(sValue, "proxy-revalidate") != null) { oSB.Append("\tproxy-revalidate: After expiration, shared caches MUST contact the server to verify the freshness of this resource.\n"); }
        if (Utilities.GetCommaTokenValue(sValue, "must-revalidate") != null) { oSB.Append("\tmust-revalidate: After expiration, the server MUST be contacted to verify the freshness of this resource.\n"); }

        oSB.Append("\n");
      }

      // Vary is reported independently of the lifetime flags.
      sValue = oRH["Vary"];
      if (string.Empty != sValue)
      {
        oSB.AppendFormat("HTTP/1.1 Vary Header is present: {0}\n", sValue);
        if (sValue.Contains("*"))
        {
          oSB.Append("\t*: The server MUST be contacted to verify the freshness of this resource.\n");
        }
        else
        {
          oSB.AppendFormat("\tThe cache MUST contact the server to verify freshness unless the value of the headers named match those of the request that generated the cache entry.\n\n\tNote: IE has limited support for Vary.  See {0}\n", CONFIG.GetRedirUrl("ievary"));
        }
        // Case-insensitive substring search, so any header name that contains host also matches.
        if (sValue.IndexOf("host", StringComparison.OrdinalIgnoreCase) >= 0)
        {
          oSB.AppendFormat("\n\t!! WARNING: You should not send \"Vary: Host\" -- all requests implicitly vary by host. See {0}\n\n", CONFIG.GetRedirUrl("ievary"));
        }
        if (!oRH.Exists("ETAG"))
        {
          oSB.Append("\n\t!! WARNING: Responses which VARY should specify an ETAG to enable conditional revalidation requests.\n\n");
        }
        oSB.Append("\n");
      }


      // Set only by a quoted ETag or by any Last-Modified; it decides the final no-revalidation
      // warning.
      bool RevalidationTokenSpecified = false;

      sValue = oRH["ETAG"];
      if (string.Empty != sValue)
      {
        sValue = sValue.Trim();
        string sETAGWarning = null;
        // Accepts strong ("...") and weak (W/"...") tags; an unquoted ETag is shown with a warning
        // and does not count as a revalidation token.
        if (!sValue.StartsWith("\"") && !sValue.StartsWith("W/\""))
        {
          sETAGWarning = "\n\t!! WARNING: The ETAG header value MUST be a quoted-string.\n\n";
        }
        else
        {
          RevalidationTokenSpecified = true;
        }
        oSB.AppendFormat("HTTP/1.1 ETAG Header is present: {0}\n{1}", sValue, sETAGWarning);
      }

      sValue = oRH["Last-Modified"];
      if (string.Empty != sValue)
      {
        RevalidationTokenSpecified = true;
        oSB.AppendFormat("HTTP Last-Modified Header is present: {0}\n\n", sValue);
        // Heuristic expiration is explained only when no explicit lifetime was found above.
        if (!ExplicitCacheTime)
        {
          oSB.Append("No explicit HTTP Cache Lifetime information was provided.\n");
          try
          {
            if (sURI.Contains("?"))
            {
              oSB.AppendFormat("\tThe request URL contains a '?', but all major browsers ignore RFC2616 and use heuristic expiration anyway.\n");
            }

            DateTime dtDate, dtLastModified;
            if (DateTime.TryParse(oRH["Date"], out dtDate) && DateTime.TryParse(oRH["Last-Modified"], out dtLastModified))
            {
              // Takes ten percent of Date minus Last-Modified by dividing the ticks by 10. A
              // resource last modified 10 days before Date heuristically lives 1 day, and the
              // expiry shown is that span added to the local current time.
              TimeSpan LastModifiedAge = new TimeSpan((dtDate.Ticks - dtLastModified.Ticks) / 10);
              // A Last-Modified later than Date is clamped to a zero lifetime.
              if (LastModifiedAge.Ticks < 0) LastModifiedAge = new TimeSpan(0);

              oSB.AppendFormat("\tHeuristic expiration policies suggest defaulting to: 10% of the delta between Last-Modified and Date.\n\t\tThat's '{0}' so this response will heuristically expire {1}.\n\n", LastModifiedAge, DateTime.Now.Add(LastModifiedAge));
            }
          }
          catch { }
        }
      }
      else if (!ExplicitCacheTime)
      {
        // Reached when Last-Modified is absent and no explicit lifetime was found.
        oSB.AppendFormat("This response does not specify explicit HTTP Cache Lifetime information and does not specify a Last-Modified date. Heuristic expiration is typically based on Last-Modified date. Lacking Last-Modified, this response may be revalidated on every use or once per browsing session, depending on the browser configuration.\n\n");
      }

      if (oSB.Length < 1) oSB.Append("Response headers do not contain caching-related directives.\n");
      if (!RevalidationTokenSpecified)
      {
        oSB.AppendFormat("This response contains neither an ETAG nor a Last-Modified time. This will prevent a Conditional Revalidation of this response.\n");
      }

      oSB.AppendFormat("\n================\nLearn more about caching at {0}", CONFIG.GetRedirUrl("httpperf"));

      return oSB.ToString();
    }

    /// <summary>
    /// Used when only headers are supplied. The HTTPS state is unknown, so it is reset to false,
    /// and no URL is passed, so the '?' note never appears.
    /// </summary>
    public HTTPResponseHeaders headers 
		{
      get { return null; }
      set
      {
        bIsHTTPS = false;
        myControl.txtAnalysis.Text = this.EvaluateHeadersForCachingInfo(value, string.Empty);
      }
    }

    public byte[] body 
		{
      get { return null; }
      set
      {
      }
    }
    
		public bool bDirty
		{
			get { return false;	}
		}

    public override void SetFontSize(float flSizeInPoints)
    {
      if (myControl != null)
      {
        myControl.txtAnalysis.Font = new System.Drawing.Font(myControl.txtAnalysis.Font.FontFamily, flSizeInPoints);
      }
    }

    /// <summary>
    /// Unlike the auth tabs, this one keeps the viewer's configured font.
    /// </summary>
    public override void AddToTab(System.Windows.Forms.TabPage o) 
		{
      myControl = new AnalyzerViewer(this); 
      o.Text = "Caching";
      o.Controls.Add(myControl);
      o.Controls[0].Dock = DockStyle.Fill;
		}
  }
}
