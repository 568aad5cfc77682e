/*
 * Declares the managed event form of the COM event interface; the ComEventInterface attribute
 * routes GotCommand subscriptions to the event provider class.
 */
namespace OVMediaCenterVoice
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security;

    [SuppressUnmanagedCodeSecurity, ComEventInterface(typeof(_IMediaCenterVoiceEvents), typeof(_IMediaCenterVoiceEvents_EventProvider))]
    internal interface _IMediaCenterVoiceEvents_Event
    {
        [DispId(3)]
        [method: TypeLibFunc((short) 0x11)]
        event _IMediaCenterVoiceEvents_GotCommandEventHandler GotCommand;
    }
}
