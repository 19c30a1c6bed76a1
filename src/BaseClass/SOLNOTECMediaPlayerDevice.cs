using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A media player as a driver hands it to the media player extension: its state, what it
    /// plays, and its transport commands.
    /// </summary>
    public abstract class SOLNOTECMediaPlayerDevice : SOLNOTECBaseDevice
    {
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public bool isAvailable { get; set; }
        public bool canControl { get; set; }
        public bool hasPlay { get; set; }
        public bool hasPause { get; set; }
        public bool hasStop { get; set; }
        public bool hasNext { get; set; }
        public bool hasPrevious { get; set; }
        public SOLNOTECMediaKind kind { get; set; }
        public SOLNOTECMediaPlayerState state { get; set; }
        public bool isPlaying => state == SOLNOTECMediaPlayerState.playing;
        public string show { get; set; }
        public string title { get; set; }
        public string album { get; set; }
        public string user { get; set; }
        public int season { get; set; }
        public int episode { get; set; }
        public int year { get; set; }
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public long duration { get; set; }
        public DateTime lastSeen { get; set; }

        /// <summary>
        /// The play position in milliseconds now.
        /// </summary>
        public abstract long positionNow();
        public abstract void setPlay();
        public abstract void setPause();
        public abstract void setStop();
        public abstract void setPrevious();
        public abstract void setNext();
    }
}
