/*
 * Numbers media status tags in blocks, each started by an explicit base and continued by implicit
 * increments. Inserting a member inside a block shifts every later tag in that block.
 */
using System;

namespace DorsaNia.mHome.Api
{
    public enum MEDIASTATUSPROPERTYTAG
    {
        Unknown = 0,
        // Media Control
        Mute = 0x1000,      Play, Pause, Stop, Shuffle, RepeatSet, Recording, 
        /// <summary>
        /// The values continue from Recording 0x1006, so Rewind1 is 0x1007.
        /// </summary>
        Rewind1, Rewind2, Rewind3, FF1, FF2, FF3, Next, Prev, Error, Ejecting,
        // Media Type
        MediaTypes = 0x2000, DVD, CD, PVR, StreamingContentAudio, StreamingContentVideo, TVTuner,
        // Media Info
        MediaTime, TrackNumber, TotalTracks, TrackDuration, TrackTime, TitleNumber, Volume,
        // media activity
        FS_Home, FS_TV, FS_DVD, FS_Guide, FS_Music, FS_Photos, FS_Videos, FS_RecordedShows, FS_Unknown,
        // Other stuff
        MediaName, ArtistName, TrackName, Photos, CurrentPicture, TransitionTime, GuideLoaded,
        SlowMotion1, SlowMotion2, SlowMotion3, NextFrame, PrevFrame, Radio, RadioFrequency, FS_Radio,
        Visualization, PhoneCall, CallingPartyNumber, CallingPartyName, ParentalAdvisoryRating, RequestForTuner,
        FS_Extensibility,
        DiscWriter_Start, DiscWriter_SelectedFormat, DiscWriter_ProgressTimeChanged, DiscWriter_ProgressPercentageChanged, DiscWriter_Stop,
        /// <summary>
        /// Starts a new block: MSASPrivateTags is 0xF000 and Application is 0xF001.
        /// </summary>
        MSASPrivateTags = 0xF000, Application,
    }

}//namespace DorsaNia.mHome.Api
