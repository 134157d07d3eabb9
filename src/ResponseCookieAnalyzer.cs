/*
 * Shows a read-only Fiddler response inspector tab with a text report on the cookies a response
 * sets and on its P3P compact policy. AddToTab creates the AnalyzerViewer, and it has to run
 * before Clear, AssignSession or the headers setter, because all three write to its txtAnalysis
 * box. AssignSession hands the response headers to the headers setter. The setter calls
 * DescribePrivacyFromHeaders to get the report text and a P3PState, then tints the box by that
 * state. The static p3pinfo table is filled once, by the first constructor, and supplies the
 * description for each policy token.
 */
using System;
using System.Windows.Forms;
using Fiddler;
using System.Collections.Specialized;
using System.Text;

namespace Standard
{
    /// <summary>
    /// Registers as a response inspector through Inspector2 and IResponseInspector2. Its output is
    /// text only, and body, the headers getter and bDirty hand nothing back.
    /// </summary>
    public sealed class ResponseCookieAnalyzer : Inspector2, IResponseInspector2
    {
        /// <summary>
        /// Maps each three-letter compact policy token to its description, shared by every
        /// instance. StringDictionary matches keys without regard to case and returns null for a
        /// missing key, which DescribePrivacyFromHeaders treats as an unknown token.
        /// </summary>
        private static StringDictionary p3pinfo;


        #region IResponseInspector Members
        /// <summary>
        /// Always reports read-only, and the setter ignores its value because the report cannot be
        /// edited.
        /// </summary>
        public bool bReadOnly { get { return true; } set { } }

        /// <summary>
        /// Stays null until AddToTab runs.
        /// </summary>
        private AnalyzerViewer myControl;

        //The Order() API can be used by Scripts to specify a preferred position in the UI for this Inspector vs. any others
        // which should appear inside the RESPONSE Inspectors TabControl.
        // AddOrder : [IA_TOP=0 ... IA_BOTTOM=100]
        public override int GetOrder() { return 80; }

        /// <summary>
        /// Only the text is emptied; the background color set by the headers setter stays as it
        /// was.
        /// </summary>
        public void Clear()
        {
            myControl.txtAnalysis.Clear();
        }

        public ResponseCookieAnalyzer()
        {
            // The table is filled by the first instance only. StringDictionary.Add throws on a
            // duplicate key, so filling the shared table a second time would fail.
            if (p3pinfo == null)
            {
                p3pinfo = new StringDictionary();
                // Keys are bare three-letter tokens. Four-letter forms such as PSAa are cut to
                // three letters before the lookup.
                p3pinfo.Add("CUS", "Information may be used for used for Customization. NOTE: This token appears to have been left out of the formal P3P 1.0 Specification, although Internet Explorer recognizes it.");
                p3pinfo.Add("NOI", "Web Site does not collect identified data.");

                p3pinfo.Add("ALL", "All Identified Data: Access is given to all identified data.");
                p3pinfo.Add("CAO", "Identified Contact Information and Other Identified Data: access is given to identified online and physical contact information as well as to certain other identified data.");
                p3pinfo.Add("IDC", "Identifiable Contact Information: access is given to identified online and physical contact information (e.g., users can access things such as a postal address)");
                p3pinfo.Add("OTI", "Other Identified Data: access is given to certain other identified data (e.g., users can access things such as their online account charges).");
                p3pinfo.Add("NON", "None: no access to identified data is given.");

                p3pinfo.Add("DSP", "The privacy policy contains DISPUTES elements.");

                p3pinfo.Add("COR", "Errors or wrongful actions arising in connection with the privacy policy will be remedied by the service.");
                p3pinfo.Add("MON", "If the service provider violates its privacy policy it will pay the individual money.");
                p3pinfo.Add("LAW", "Remedies for breaches of the policy statement will be determined based on the law referenced in the human readable description.");

                p3pinfo.Add("NID", "Non-identifiable.");
                p3pinfo.Add("CUR", "Information is used to complete the activity for which it was provided.");
                p3pinfo.Add("ADM", "Information may be used for the technical support of the Web site and its computer system.");
                p3pinfo.Add("DEV", "Information may be used to enhance, evaluate, or otherwise review the site, service, product, or market.");
                p3pinfo.Add("TAI", "Information may be used to tailor or modify content or design of the site where the information is used only for a single visit to the site and not used for any kind of future customization.");
                p3pinfo.Add("PSA", "Information may be used to create or build a record of a particular individual or computer that is tied to a pseudonymous identifier, without tying identified data (such as name, address, phone number, or email address) to the record. This profile will be used to determine the habits, interests, or other characteristics of individuals for purpose of research, analysis and reporting, but it will not be used to attempt to identify specific individuals. ");
                p3pinfo.Add("PSD", "Information may be used to create or build a record of a particular individual or computer that is tied to a pseudonymous identifier, without tying identified data (such as name, address, phone number, or email address) to the record. This profile will be used to determine the habits, interests, or other characteristics of individuals to make a decision that directly affects that individual, but it will not be used to attempt to identify specific individuals.");
                p3pinfo.Add("IVA", "Information may be used to determine the habits, interests, or other characteristics of individuals and combine it with identified data for the purpose of research, analysis and reporting.");
                p3pinfo.Add("IVD", "Information may be used to determine the habits, interests, or other characteristics of individuals and combine it with identified data to make a decision that directly affects that individual.");

                p3pinfo.Add("CON", "Information may be used to contact the individual, through a communications channel other than voice telephone, for the promotion of a product or service. This includes notifying visitors about updates to the Web site.");
                p3pinfo.Add("HIS", "Information may be archived or stored for the purpose of preserving social history as governed by an existing law or policy.");
                p3pinfo.Add("TEL", "Information may be used to contact the individual via a voice telephone call for promotion of a product or service.");
                p3pinfo.Add("OTP", "Information may be used in other ways not captured by the above definitions.");

                p3pinfo.Add("OUR", "We share information with ourselves and/or entities acting as our agents or entities for whom we are acting as an agent.");
                p3pinfo.Add("DEL", "We share information with Delivery services possibly following different practices.");
                p3pinfo.Add("SAM", "We share information with Legal entities following our practices.");
                p3pinfo.Add("UNR", "We share information with Unrelated third parties whose data usage practices are unknown by the original service provider.");
                p3pinfo.Add("PUB", "We share information with Public fora such as bulletin boards, public directories, or commercial CD-ROM directories.");
                p3pinfo.Add("OTR", "We share information with Legal entities following different practices.");

                p3pinfo.Add("NOR", "Information is not retained for more than a brief period of time necessary to make use of it during the course of a single online interaction. Information MUST be destroyed following this interaction and MUST NOT be logged, archived, or otherwise stored.");
                p3pinfo.Add("STP", "Information is retained to meet the stated purpose. This requires information to be discarded at the earliest time possible. Sites MUST have a retention policy that establishes a destruction time table. The retention policy MUST be included in or linked from the site's human-readable privacy policy.");
                p3pinfo.Add("LEG", "As required by law or liability under applicable law: Information is retained to meet a stated purpose, but the retention period is longer because of a legal requirement or liability. For example, a law may allow consumers to dispute transactions for a certain time period; therefore a business may for liability reasons decide to maintain records of transactions, or a law may affirmatively require a certain business to maintain records for auditing or other soundness purposes. Sites MUST have a retention policy that establishes a destruction time table. The retention policy MUST be included in or linked from the site's human-readable privacy policy.");
                p3pinfo.Add("BUS", "Info is retained under a service provider's stated business practices. Sites MUST have a retention policy that establishes a destruction time table. The retention policy MUST be included in or linked from the site's human-readable privacy policy.");
                p3pinfo.Add("IND", "Information is retained for an indeterminate period of time. The absence of a retention policy would be reflected under this option. Where the recipient is a public fora, this is the appropriate retention policy.");

                p3pinfo.Add("PHY", "Information that allows an individual to be contacted or located in the physical world -- such as telephone number or address.");
                p3pinfo.Add("ONL", "Information that allows an individual to be contacted or located on the Internet -- such as email. Often, this information is independent of the specific computer used to access the network. (See the category COM)");
                p3pinfo.Add("UNI", "Non-financial identifiers, excluding government-issued identifiers, issued for purposes of consistently identifying or recognizing the individual. These include identifiers issued by a Web site or service.");
                p3pinfo.Add("PUR", "Information actively generated by the purchase of a product or service, including information about the method of payment.");
                p3pinfo.Add("FIN", "Information about an individual's finances including account status and activity information such as account balance, payment or overdraft history, and information about an individual's purchase or use of financial instruments including credit or debit card information.");
                p3pinfo.Add("COM", "Information about the computer system that the individual is using to access the network -- such as the IP number, domain name, browser type or operating system.");
                p3pinfo.Add("NAV", "Data passively generated by browsing the Web site -- such as which pages are visited, and how long users stay on each page.");
                p3pinfo.Add("INT", "Data actively generated from or reflecting explicit interactions with a service provider through its site -- such as queries to a search engine, or logs of account activity.");
                p3pinfo.Add("DEM", "Data about an individual's characteristics -- such as gender, age, and income.");
                p3pinfo.Add("CNT", "The words and expressions contained in the body of a communication -- such as the text of email, bulletin board postings, or chat room communications.");
                p3pinfo.Add("STA", "Mechanisms for maintaining a stateful session with a user or automatically recognizing users who have visited a particular site or accessed particular content previously -- such as HTTP cookies.");
                p3pinfo.Add("POL", "Membership in or affiliation with groups such as religious organizations, trade unions, professional associations, political parties, etc.");
                p3pinfo.Add("HEA", "Information about an individual's physical or mental health, sexual orientation, use or inquiry into health care services or products, and purchase of health care services or products.");
                p3pinfo.Add("PRE", "Data about an individual's likes and dislikes -- such as favorite color or musical tastes.");
                p3pinfo.Add("LOC", "Information that can be used to identify an individual's current physical location and track them as their location changes -- such as GPS position data.");
                p3pinfo.Add("GOV", "Identifiers issued by a government for purposes of consistently identifying the individual.");
                p3pinfo.Add("OTC", "Other types of data not captured by the above definitions.");
            }
        }

        /// <summary>
        /// Rebuilds the report for the selected session. Clearing first means a session without
        /// response headers shows an empty box instead of the previous report.
        /// </summary>
        public override void AssignSession(Session oSession)
        {
            myControl.txtAnalysis.Clear();

            // Returning here skips the headers setter, so the box keeps the color from the last
            // session.
            if (oSession == null || oSession.oResponse == null || oSession.oResponse.headers == null) return;

            // fill-in
            this.headers = oSession.oResponse.headers;

            // The underscore warning must come after the headers assignment, because the setter
            // clears and replaces the text; prepending it keeps the warning above the report. For
            // example, hostname my_host with a Set-Cookie header gets the warning, while my-host
            // does not.
            if ((oSession.hostname.Contains("_")) && (oSession.oResponse.headers.Exists("Set-Cookie")))
            {
                const string IEUnderscoreCookieWarning = @"!! WARNING !!: Server hostname contains an underscore and this response sets a cookie. Internet Explorer does not permit cookies to be set on hostnames containing underscores. See http://support.microsoft.com/kb/316112" + "\n\n";
                myControl.txtAnalysis.Text = String.Concat(IEUnderscoreCookieWarning, myControl.txtAnalysis.Text);

            }
        }

        /// <summary>
        /// Outcome of DescribePrivacyFromHeaders. The headers setter maps it to a background color,
        /// and NoP3P and P3POk both use the disabled-edit color.
        /// </summary>
        private enum P3PState : byte { NoP3P = 0, NoP3PAndSetsCookies = 1, P3POk = 2, P3PUnsatisfactory = 3, P3PMalformed = 4 };
        public HTTPResponseHeaders headers
        {
            // Hands back no headers, so the host gets nothing changed from this inspector.
            get {
                // Cookies must be informational
                return null;
            }
            set
            {
                // Clearing first leaves an empty box for null headers; in that case the color is
                // not reset.
                myControl.txtAnalysis.Clear();

                if (value == null) return;
                
                P3PState oPrivacyState;
                StringBuilder oSB = DescribePrivacyFromHeaders(value, out oPrivacyState);

                myControl.txtAnalysis.Text = oSB.ToString();

                // Color rises with severity. Light yellow means cookies are set with no accepted
                // policy, yellow means an unsatisfactory mix of tokens, and red means a malformed
                // policy; every other state gets the disabled-edit color.
                switch (oPrivacyState)
                {
                    case P3PState.NoP3PAndSetsCookies:
                        myControl.txtAnalysis.BackColor = System.Drawing.Color.LightYellow;
                        break;
                    case P3PState.P3PUnsatisfactory:
                        myControl.txtAnalysis.BackColor = System.Drawing.Color.Yellow;
                        break;
                    case P3PState.P3PMalformed:
                        myControl.txtAnalysis.BackColor = System.Drawing.Color.Red;
                        break;
                    default:
                        myControl.txtAnalysis.BackColor = CONFIG.colorDisabledEdit;
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the report in three parts: one entry per Set-Cookie or Set-Cookie2 header, then
        /// the P3P analysis, then closing help lines. oPrivacyState starts at NoP3P and becomes
        /// NoP3PAndSetsCookies on any cookie header. The P3P part may then overwrite it with P3POk,
        /// P3PUnsatisfactory or P3PMalformed. Header names are matched ignoring case.
        /// </summary>
        static private StringBuilder DescribePrivacyFromHeaders(HTTPResponseHeaders value, out P3PState oPrivacyState)
        {
            StringBuilder sb = new StringBuilder();
            oPrivacyState = P3PState.NoP3P;

            foreach(HTTPHeaderItem oHHI in value)
            {
                if (String.Equals(oHHI.Name, "Set-Cookie", StringComparison.OrdinalIgnoreCase))
                {
                    string sClean = oHHI.Value;
                    oPrivacyState = P3PState.NoP3PAndSetsCookies;
                    // {0:N0} prints the value's string length with group separators, so a
                    // 1234-character cookie reads as 1,234 in an en-US culture.
                    sb.AppendFormat("Response sent {0:N0} bytes of Cookie data:\n\tSet-Cookie: {1}\n\n", sClean.Length, sClean);
                }
                else if (String.Equals(oHHI.Name, "Set-Cookie2", StringComparison.OrdinalIgnoreCase))
                {
                    string sClean = oHHI.Value;
                    oPrivacyState = P3PState.NoP3PAndSetsCookies;
                    // Same entry as Set-Cookie, plus a warning that this header form is not
                    // supported by the browser's network stack.
                    sb.AppendFormat("Response sent {0:N0} bytes of Cookie data:\n\tSet-Cookie2: {1}\n!! WARNING !!: Please be advised that Internet Explorer/WinINET do not support Set-Cookie2 headers\n\n", sClean.Length, sClean);
                }
            }

            // Only cookie entries have been appended at this point, so an empty builder means no
            // cookie header was found.
            if (sb.Length < 1)
            {            
                sb.AppendLine("This response did not set any cookies.");
            }

            // P3P: CP="ALL PSAa PSDa ADMa DEVa TAIa OUR SAMo BUS IND STP"
            string sP3P = value["P3P"];
            // The comparison is against String.Empty, so an empty P3P value counts as no header
            // and falls to the else branch.
            if (String.Empty != sP3P)
            {
                // sBad collects category tokens and sUGH collects purpose or recipient tokens,
                // each token followed by a space.
                string sBad = String.Empty;
                string sUGH = String.Empty;
                sb.AppendFormat("P3P Header is present:\n\t{0}\n\n", sP3P);

                // Get the Compact Policy's CP section
                string sCP = value.GetTokenValue("P3P", "CP");
                // Without a CP token the header is only echoed, and oPrivacyState keeps the value
                // set by the cookie loop.
                if (!String.IsNullOrEmpty(sCP))
                {
                    // Rudimentary quoted-string check
                    string sP3PHeader = value["P3P"];
                    // Requires at least two double quotes anywhere in the header. For example,
                    // CP="NOI DSP" passes, while CP=NOI (no quote) and CP="NOI (one quote) are
                    // both marked malformed and skip token analysis.
                    if (!sP3PHeader.Contains("\"") || (sP3PHeader.IndexOf("\"") == sP3PHeader.LastIndexOf("\"")))
                    {
                        sb.AppendFormat("!ERROR! P3P Compact Policy string is not properly quoted.\n\n");
                        oPrivacyState = P3PState.P3PMalformed;
                    }
                    else
                    {
                        sb.Append("Compact Policy token is present. A trailing 'o' means opt-out, a trailing 'i' means opt-in.\n\n");
                        oPrivacyState = P3PState.P3POk;

                        // Splits on spaces only; runs of spaces produce no empty tokens.
                        string[] arrTokens = sCP.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        
                        foreach (string sTokenName in arrTokens)
                        {
                            // Both the list and the token are wrapped in commas, so only whole
                            // tokens match: PHY matches, PH does not. A suffixed token such as
                            // SAMo is not equal to any entry, so it is not counted.
                            if (",PHY,ONL,GOV,FIN,".IndexOf("," + sTokenName + ",", StringComparison.OrdinalIgnoreCase) > -1) sBad += (sTokenName + " ");
                            if (",SAM,OTR,UNR,PUB,IVA,IVD,CON,TEL,OTP,".IndexOf("," + sTokenName + ",", StringComparison.OrdinalIgnoreCase) > -1) sUGH += (sTokenName + " ");

                            string sLookup = null;
                            try
                            {
                                string sCleaned = sTokenName;
                                // Four-letter tokens lose their last letter before lookup, so DEVa
                                // becomes DEV. A four-letter token starting with LOC is looked up
                                // unchanged.
                                if ((sTokenName.Length == 4) && (!sTokenName.StartsWith("LOC"))) // LocGovt and ActGovt
                                    sCleaned = sTokenName.Substring(0, 3);
                                
                                // A missing key yields null, and the catch turns any exception
                                // from the lookup into a miss as well.
                                sLookup = p3pinfo[sCleaned];
                            }
                            catch { sLookup = null; }
                            if (null != sLookup)
                            {
                                sb.AppendFormat("{0}\n{1}\n\n", sTokenName, sLookup);
                            }
                            else
                            {
                                // One unknown token marks the whole policy malformed, even if
                                // earlier tokens had set P3POk.
                                oPrivacyState = P3PState.P3PMalformed;
                                sb.AppendFormat("{0}\n****** WARNING: Unrecognized P3P token, not defined in P3P spec. *********\n\n", sTokenName);
                            }
                        }

                        // The warning needs at least one category token and one purpose or
                        // recipient token. For example, CP="PHY SAM" gives sBad "PHY " and sUGH
                        // "SAM ". Because it is inserted at index 0, the warning heads the whole
                        // report, above the cookie entries.
                        if ((sBad.Length > 0) && (sUGH.Length > 0))
                        {
                            sb.Insert(0, String.Format("!! WARNING !!\nYour P3P Policy contains a combination of Categories and Purpose/Recipients which may be deemed 'unsatisfactory' by Internet Explorer's default privacy configuration. This can result in your cookies being restricted by the browser.\nCategory: [{0}] + Purpose/Recipient: [{1}]\n\n", sBad, sUGH));

                            // Only P3POk is downgraded; a policy already marked P3PMalformed stays
                            // malformed.
                            if (P3PState.P3POk == oPrivacyState) oPrivacyState = P3PState.P3PUnsatisfactory;
                        }
                    }
                }
            }
            else
            {
                sb.Append("This response did not contain a P3P Header.\n");
            }

            // Appended in every case; CONFIG.GetRedirUrl supplies the second link.
            sb.AppendFormat("\nValidate P3P Policies at: http://www.w3.org/P3P/validator.html\nLearn more at: {0}", CONFIG.GetRedirUrl("p3pinfo"));
            return sb;
        }

        // We do not allow modification of cookie values
        public byte[] body { get { return null; } set { } }
        /// <summary>
        /// Always false, because nothing here can be edited.
        /// </summary>
        public bool bDirty { get { return false; } }

        #endregion

        /// <summary>
        /// Keeps the current font family and changes only the size. Before AddToTab there is no
        /// control, and the call does nothing.
        /// </summary>
        public override void SetFontSize(float flSizeInPoints)
        {
            if (null != myControl) myControl.txtAnalysis.Font = new System.Drawing.Font(myControl.txtAnalysis.Font.FontFamily, flSizeInPoints);
        }

        /// <summary>
        /// The viewer is created here, so every member that touches myControl depends on this
        /// having run first.
        /// </summary>
        public override void AddToTab(TabPage o)
        {
            myControl = new AnalyzerViewer(this); 
            o.Text = "Cookies";
            o.Controls.Add(myControl);
            // Fill docking makes the viewer resize with the tab.
            o.Controls[0].Dock = System.Windows.Forms.DockStyle.Fill;
        }

    }
}
