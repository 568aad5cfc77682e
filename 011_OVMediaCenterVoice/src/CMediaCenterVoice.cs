namespace OVMediaCenterVoice
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The coclass interface: IMediaCenterVoice plus its events, created as CMediaCenterVoiceClass.
    /// Internal because the events view it joins is internal.
    /// </summary>
    [ComImport, Guid("BA98C3C8-1812-4735-BBA0-8E1258932F42"), CoClass(typeof(CMediaCenterVoiceClass))]
    internal interface CMediaCenterVoice : IMediaCenterVoice, _IMediaCenterVoiceEvents_Event
    {
    }
}
