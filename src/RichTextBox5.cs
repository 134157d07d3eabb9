/*
 * Uses the RICHEDIT50W window class when msftedit.dll loads, otherwise keeps the base class; the
 * library is loaded on every read of CreateParams.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Standard
{
    class RichTextBox5 : RichTextBox
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr LoadLibrary(string lpFileName);

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                var p = LoadLibrary("msftedit.dll");
                if (p != IntPtr.Zero)
                {
                    cp.ClassName = "RICHEDIT50W";
                }
                return cp;
            }
        }
    }
}
