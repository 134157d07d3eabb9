using System.Web;
using System.Windows.Forms;
using Be.Windows.Forms;
using Fiddler;


namespace Standard
{
    /// <summary>
    /// Implemented by viewers that can open their content in TextWizard.
    /// </summary>
    internal interface ISpawnTextEditor
    {
        /// <summary>
        /// Called when user has selected "Edit in TextWizard" from the context menu
        /// </summary>
        void SpawnTextEditor();
    }

}
