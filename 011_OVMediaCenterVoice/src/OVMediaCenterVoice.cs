/*
 * Declares the COM interop surface for a voice component: a coclass wrapper, its dual dispatch
 * interface, an event source interface, a matching delegate and a sink helper. Managed callers
 * invoke methods on CMediaCenterVoiceClass, and the runtime forwards each one to the COM object by
 * its dispatch ID. Events go the other way: the COM object calls GotCommand on the dispatch-only
 * _IMediaCenterVoiceEvents interface, and the sink helper passes the command string to whatever
 * delegate is stored in its public field.
 */
namespace OVMediaCenterVoice
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// FHidden keeps the sink out of type library browsers, and ClassInterfaceType.None means COM
    /// sees it only through _IMediaCenterVoiceEvents.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden), ClassInterface(ClassInterfaceType.None)]
    public sealed class _IMediaCenterVoiceEvents_SinkHelper : _IMediaCenterVoiceEvents
    {
        // Methods
        internal _IMediaCenterVoiceEvents_SinkHelper()
        {
            // The cookie starts at zero and is a public field, so any code that registers the sink
            // must store its own value here.
            this.m_dwCookie = 0;
            this.m_GotCommandDelegate = null;
        }

        /// <summary>
        /// Entry point the COM event source calls with the command text; it does nothing itself
        /// beyond forwarding.
        /// </summary>
        public void GotCommand(string a)
        {
            // With no delegate assigned, the incoming command is ignored.
            if (this.m_GotCommandDelegate != null)
            {
                this.m_GotCommandDelegate(a);
                return;
            }
        }

        // Fields
        public _IMediaCenterVoiceEvents_GotCommandEventHandler m_GotCommandDelegate;
        /// <summary>
        /// Holds only what outside code writes to it; nothing in this class reads it.
        /// </summary>
        public int m_dwCookie;
    }

    /// <summary>
    /// ComImport with this Guid makes `new` create the COM object by this CLSID, and
    /// ComSourceInterfaces lists the event interface in a null-separated, double-null-terminated
    /// string.
    /// </summary>
    [Guid("7F2AFF14-CE36-465F-8057-757100724F17"), ComSourceInterfaces("OVMediaCenterVoice._IMediaCenterVoiceEvents\0\0"), ClassInterface(ClassInterfaceType.None), TypeLibType((short) 2), ComImport]
    public class CMediaCenterVoiceClass : IMediaCenterVoice, CMediaCenterVoice, _IMediaCenterVoiceEvents_Event
    {
        // Methods
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int ClearGrammarPhrases();
        /// <summary>
        /// Every extern member here has no managed body; COM interop supplies the call, and each
        /// int result is passed back exactly as the COM method returns it.
        /// </summary>
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int DebugString([In, MarshalAs(UnmanagedType.BStr)] string i_sDebugString);
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int DisplayPopUp([In, MarshalAs(UnmanagedType.BStr)] string i_sCaption, [In, MarshalAs(UnmanagedType.BStr)] string i_sContent);
        /// <summary>
        /// Unlike the other commands, FireEvent returns nothing.
        /// </summary>
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void FireEvent([In, MarshalAs(UnmanagedType.BStr)] string i_sEvent);
        /// <summary>
        /// The returned BSTR is marshaled into a managed string.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetVersion();
        [DispId(6), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int Initialize();
        [DispId(7), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int IsAudioMuted();
        [DispId(8), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int IsAudioSetupCompleted();
        [DispId(9), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int IsMCCRunning();
        [DispId(10), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int LaunchMCC();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(11)]
        public virtual extern int LoadGrammarFile([In, MarshalAs(UnmanagedType.BStr)] string i_sGrammarFileName);
        [DispId(12), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int RunAudioWizard();
        /// <summary>
        /// The mute flag is passed as an int, not as a bool.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
        public virtual extern int SetAudioMuted([In] int i_bMute);
        [DispId(14), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int SetCommandPhrase([In, MarshalAs(UnmanagedType.BStr)] string i_sCommandPhrase);
        [DispId(15), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int SetGrammarPhrases([In, MarshalAs(UnmanagedType.BStr)] string i_sGrammarList);
        /// <summary>
        /// Dispatch IDs run from 1 to 20 in alphabetical order of the method names; 0x10 to 0x13
        /// are 16 to 19, so UnloadGrammarFile's 20 is the next value in the sequence.
        /// </summary>
        [DispId(0x10), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int SetInstallPath([In, MarshalAs(UnmanagedType.BStr)] string i_sPath);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x11)]
        public virtual extern int Shutdown();
        [DispId(0x12), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int Speak([In, MarshalAs(UnmanagedType.BStr)] string i_sWhatToSpeak);
        [DispId(0x13), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int UnloadAllGrammarFiles();
        [DispId(20), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern int UnloadGrammarFile([In, MarshalAs(UnmanagedType.BStr)] string i_sGrammarFileName);
        /// <summary>
        /// The add and remove accessors are also extern, so COM interop provides subscription to
        /// the source interface.
        /// </summary>
        public virtual extern event _IMediaCenterVoiceEvents_GotCommandEventHandler GotCommand;
    }

    /// <summary>
    /// TypeLibType 4160 is 0x1040, which is FDispatchable (0x1000) plus FDual (0x40), so these
    /// methods can be reached either through the vtable or through IDispatch.
    /// </summary>
    [Guid("BA98C3C8-1812-4735-BBA0-8E1258932F42"), ComImport, TypeLibType((short) 4160)]
    public interface IMediaCenterVoice
    {
        // Methods
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        int ClearGrammarPhrases();
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        int DebugString([In, MarshalAs(UnmanagedType.BStr)] string i_sDebugString);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        int DisplayPopUp([In, MarshalAs(UnmanagedType.BStr)] string i_sCaption, [In, MarshalAs(UnmanagedType.BStr)] string i_sContent);
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        void FireEvent([In, MarshalAs(UnmanagedType.BStr)] string i_sEvent);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetVersion();
        [DispId(6), MethodImpl(MethodImplOptions.InternalCall)]
        int Initialize();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(7)]
        int IsAudioMuted();
        [DispId(8), MethodImpl(MethodImplOptions.InternalCall)]
        int IsAudioSetupCompleted();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(9)]
        int IsMCCRunning();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
        int LaunchMCC();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(11)]
        int LoadGrammarFile([In, MarshalAs(UnmanagedType.BStr)] string i_sGrammarFileName);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(12)]
        int RunAudioWizard();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
        int SetAudioMuted([In] int i_bMute);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(14)]
        int SetCommandPhrase([In, MarshalAs(UnmanagedType.BStr)] string i_sCommandPhrase);
        [DispId(15), MethodImpl(MethodImplOptions.InternalCall)]
        int SetGrammarPhrases([In, MarshalAs(UnmanagedType.BStr)] string i_sGrammarList);
        [DispId(0x10), MethodImpl(MethodImplOptions.InternalCall)]
        int SetInstallPath([In, MarshalAs(UnmanagedType.BStr)] string i_sPath);
        [DispId(0x11), MethodImpl(MethodImplOptions.InternalCall)]
        int Shutdown();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x12)]
        int Speak([In, MarshalAs(UnmanagedType.BStr)] string i_sWhatToSpeak);
        [DispId(0x13), MethodImpl(MethodImplOptions.InternalCall)]
        int UnloadAllGrammarFiles();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(20)]
        int UnloadGrammarFile([In, MarshalAs(UnmanagedType.BStr)] string i_sGrammarFileName);
    }

    /// <summary>
    /// InterfaceType 2 is InterfaceIsIDispatch, so the COM source delivers events by calling Invoke
    /// with a dispatch ID rather than through a vtable.
    /// </summary>
    [Guid("FDA642F0-C032-443F-A5AE-2C549FF0C688"), ComImport, TypeLibType((short) 0x1000), InterfaceType((short) 2)]
    public interface _IMediaCenterVoiceEvents
    {
        /// <summary>
        /// Dispatch ID 1 is the one the source invokes, and the sink's GotCommand implements it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void GotCommand([In, MarshalAs(UnmanagedType.BStr)] string i_sCommand);
    }
    
    /// <summary>
    /// ComVisible(false) keeps this delegate out of COM exports; its single BSTR string parameter
    /// matches GotCommand, so the sink can forward the command unchanged.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IMediaCenterVoiceEvents_GotCommandEventHandler([In, MarshalAs(UnmanagedType.BStr)] string i_sCommand);
}
