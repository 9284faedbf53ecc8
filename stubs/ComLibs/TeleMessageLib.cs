// Replacement of the gateway vendor's TeleMessageLib type library: the interface of its MMS
// composer ActiveX control, which AxTeleMessageLib.AxMMSComposer wraps. Mono has no ActiveX,
// so nothing here implements it; the wrapper's calls go to whatever control AxHost attaches.
namespace TeleMessageLib
{
    public interface IMMSComposer
    {
        string SMIL { get; }
        int MediaObjectCount { get; }
        int AdvancedMode { get; set; }
        int SilentMode { get; set; }
        uint MessageSize { get; }
        void AddMediaObject(string fileName);
        // The only Save: AxMMSComposer.Save(string) finds it by name through reflection.
        void Save(string sOutputDirectory, int bSaveSMIL, string sSmilFile);
        string get_MediaObject(int nIndex);
        void PreviewPlay();
        void PreviewStop();
        void PreviewPause();
        void Configuration();
        void Initialize();
        void AddTextToSlide(int nIndex, string text);
        void AddSoundToSlide(int nIndex, string fileName);
        void AddImageToSlide(int nIndex, string fileName);
        void AddVideoToSlide(int nIndex, string fileName);
        int GetSlideCount();
        int IsPlaying();
        int AddNewSlide();
        void DeleteSlide(int nIndex);
    }
}
