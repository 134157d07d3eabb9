// Stand-in for the host program's settings, preference store and text window: the members that
// src/ calls. Preferences live in memory for the life of the process.
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Fiddler
{
    public static class CONFIG
    {
        public static Color colorDisabledEdit = Color.AliceBlue;
        public static float flFontSize = 8.25f;
        public static Encoding oHeaderEncoding = Encoding.UTF8;

        /// <summary>
        /// Where GetRedirUrl points its links.
        /// </summary>
        public static string sRedirectBase = "http://localhost/redir/?id=";

        /// <summary>
        /// The colour kept in the preference (a name or #RRGGBB), else the default.
        /// </summary>
        public static Color GetColor(string sPref, Color colorDefault)
        {
            string sColor;
            return FiddlerApplication.Prefs.values.TryGetValue(sPref, out sColor) ? ColorTranslator.FromHtml(sColor) : colorDefault;
        }

        public static string GetRedirUrl(string sId)
        {
            return sRedirectBase + sId;
        }
    }

    public class Preferences
    {
        internal readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public bool GetBoolPref(string sPref, bool bDefault)
        {
            string sValue;
            return values.TryGetValue(sPref, out sValue) ? bool.Parse(sValue) : bDefault;
        }

        public void SetBoolPref(string sPref, bool bValue)
        {
            values[sPref] = bValue.ToString();
        }
    }

    public class HostUI
    {
        /// <summary>
        /// Shows the text in a window of its own.
        /// </summary>
        public void actShowTextWizard(string sText)
        {
            Form oForm = new Form { Text = "TextWizard", Width = 600, Height = 400 };
            oForm.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = sText });
            oForm.Show();
        }
    }

    public static class FiddlerApplication
    {
        public static readonly Preferences Prefs = new Preferences();
        public static readonly HostUI UI = new HostUI();
    }
}
