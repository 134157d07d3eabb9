// Stand-in for the host program's inspector API: the base class and interfaces that the host
// uses to create the inspector tabs and feed them sessions. Only the members that src/ calls.
using System.Windows.Forms;

namespace Fiddler
{
    public interface IBaseInspector2
    {
        bool bDirty { get; }
        bool bReadOnly { get; set; }
        byte[] body { get; set; }
        void Clear();
    }

    public interface IRequestInspector2 : IBaseInspector2
    {
        HTTPRequestHeaders headers { get; set; }
    }

    public interface IResponseInspector2 : IBaseInspector2
    {
        HTTPResponseHeaders headers { get; set; }
    }

    public interface IWSMInspector
    {
        void AssignMessage(WebSocketMessage oWSM);
    }

    /// <summary>
    /// Base of every inspector tab. The host calls AddToTab once, then AssignSession for each
    /// session shown.
    /// </summary>
    public abstract class Inspector2
    {
        public abstract void AddToTab(TabPage o);

        public abstract int GetOrder();

        /// <summary>
        /// Feeds a tab that does not do it itself: read-only unless the session is paused for
        /// tampering on this side or unlocked, then the headers, then the body.
        /// </summary>
        public virtual void AssignSession(Session oS)
        {
            bool bUnlocked = oS.oFlags.ContainsKey("x-Unlocked");
            if (this is IRequestInspector2 oReq)
            {
                oReq.bReadOnly = !(bUnlocked || oS.state == SessionStates.HandTamperRequest);
                oReq.headers = oS.oRequest.headers;
                oReq.body = oS.requestBodyBytes;
            }
            else if (this is IResponseInspector2 oResp)
            {
                oResp.bReadOnly = !(bUnlocked || oS.state == SessionStates.HandTamperResponse);
                oResp.headers = oS.oResponse.headers;
                oResp.body = oS.responseBodyBytes;
            }
        }

        public virtual int ScoreForContentType(string sMIMEType)
        {
            return 0;
        }

        /// <summary>
        /// Scores the Content-Type of this inspector's side of the session.
        /// </summary>
        public virtual int ScoreForSession(Session oS)
        {
            HTTPHeaders oHeaders = (this is IRequestInspector2) ? (HTTPHeaders)oS.oRequest.headers : oS.oResponse.headers;
            return ScoreForContentType(oHeaders == null ? string.Empty : oHeaders["Content-Type"]);
        }

        public virtual void SetFontSize(float flSizeInPoints)
        {
        }

        public virtual void ShowAboutBox()
        {
            MessageBox.Show(GetType().FullName, "About Inspector");
        }

        public virtual bool UnsetDirtyFlag()
        {
            return false;
        }
    }
}
