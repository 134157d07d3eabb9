using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Security.Permissions;

using System.Windows.Forms;


using System.Security.Cryptography.X509Certificates;

namespace Standard
{
    /// <summary>
    /// Typedef for integer-based bitflags defining options for options to the DHTML Viewer's document object
    /// </summary>
    /// <remarks> http://msdn.microsoft.com/library/default.asp?url=/workshop/browser/mshtml/reference/constants/constants_o.asp </remarks>
    enum IEOptions : uint
    {
	    /// <summary>
	    /// Each value is a single bit, meant to be combined with |. The uint base type lets
	    /// OfflineIfNotConnected use the top bit, 0x80000000. Several names read inverted: setting
	    /// HearSounds, ShowImages or ShowVideos turns that feature off.
	    /// </summary>
	    None = 0x00000000,

	    /// <summary>
	    /// Don't display script errors. 
	    /// </summary>
	    Silent = 0x40000000,

	    /// <summary>
	    /// Default is to enable offline more. Set to not preserve established offline/online state.
	    /// </summary>
	    AlwaysOffline = 0x10000000,

	    /// <summary>
	    /// Enable sounds (i.e., background sounds). Set to disable sounds.
	    /// </summary>
	    HearSounds = 0x00000040,

	    /// <summary>
	    /// Disable downloading and running signed ActiveX controls.
	    /// </summary>
	    DisableActiveXRun = 0x00000200,


	    /// <summary> Forces offline pages to be refreshed from the server </summary>
	    Resync = 0x00002000,
        		
	    /// <summary> Always bypass the existing cache. </summary>
	    NoCache = 0x00004000,

	    /// <summary> Never show pictures. Set to disable picture downloads. </summary>
	    ShowImages = 0x00000010,

	    /// <summary> Disable downloading signed ActiveX controls. </summary>
	    DisableActiveXDownload = 0x00000400,

	    /// <summary> Disable downloading any kind of gadget, such as ActiveX controls or applets. </summary>
	    DisableBehaviours = 0x00008000,

	    /// <summary> Disable downloading and applying stylesheets that specify character sets. </summary>
	    DisableCharSets = 0x00010000,

	    /// <summary> Disable client pull. </summary>
	    DisableClientPull = 0x20000000,

	    /// <summary> Disable Java. </summary>
	    DisableJava = 0x00000100,

	    /// <summary> Do not download/display framesets. </summary>
	    NoFrames = 0x00080000,

	    /// <summary> Disable downloading any frame that is not the top level frame. </summary>
	    NoFrameDownload = 0x00001000,

	    /// <summary> Disable script execution. </summary>
	    DisableScripts = 0x00000080,

	    /// <summary> If not connected, work offline. </summary>
	    OfflineIfNotConnected = 0x80000000,

	    /// <summary> Enable UTF-8 character sets. This can apply only to Far East, codepage 932, 950, 936, 949.</summary>
	    UTF8 = 0x00040000,

	    /// <summary> Disable videos. Set to disable video downloads. </summary>
	    ShowVideos = 0x00000020
    }


    // See http://msdn.microsoft.com/library/default.asp?url=/workshop/browser/mshtml/reference/ifaces/iolecontainer/iolecontainer.asp
    // The InterfaceType attribute prevents these methods from getting an IDispatch implemenation.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000118-0000-0000-C000-000000000046")]
    public  interface IOleClientSite
    {
        /// <summary>
        /// Declaration order must match the interface's vtable order after IUnknown. Reordering or
        /// inserting members breaks every call made through it. The Guid must also stay exactly as
        /// declared.
        /// </summary>
        int SaveObject();

        int GetMoniker(uint dwAssign, uint dwWhichMoniker, out object ppmk);

        int GetContainer(out object ppContainer);

        int ShowObject();


        // Example:  http://msdn.microsoft.com/library/default.asp?url=/workshop/browser/mshtml/reference/ifaces/iolecontainer/onshowwindow.asp
        int OnShowWindow(int fShow);

        int RequestNewObjectLayout();

    }


}
