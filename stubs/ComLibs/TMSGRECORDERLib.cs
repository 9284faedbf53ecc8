// Replacement of the gateway vendor's TMSGRECORDERLib type library: the interface of its voice
// recorder ActiveX control, which AxTMSGRECORDERLib.AxtmsgRec wraps. Mono has no ActiveX, so
// nothing here implements it; the wrapper's calls go to whatever control AxHost attaches.
namespace TMSGRECORDERLib
{
    public interface ItmsgRec
    {
        // The file the recording is written to.
        string soundFile { get; }
        void SetSoundFile(string fileName);
        // Non-zero when something was recorded since the control was opened.
        int IsRecordedOnThisSession();
        void stop();
    }
}
