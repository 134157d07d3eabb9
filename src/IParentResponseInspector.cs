using System.Windows.Forms;

namespace Standard
{
    /// <summary>
    /// Simple interface allowing viewers to ask Fiddler for the original body bytes
    /// </summary>
    interface IParentResponseInspector : Fiddler.IResponseInspector2
    {
        /// <summary>
        /// Implementers supply the body bytes, the content type and a suggested file name.
        /// </summary>
        byte[] getOriginalBody();
        string getContentType();
        string getSuggestedFilename();
    }
}
