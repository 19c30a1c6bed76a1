namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Polling intervals in seconds.
    /// </summary>
    public enum ePolling
    {
        Seconds10 = 10,
        Seconds30 = 30,
    }

    /// <summary>
    /// How much of a reply a request asks for.
    /// </summary>
    public enum ePreference
    {
        Full = 1,
    }

    public enum SOLNOTECMediaKind
    {
        other,
        movie,
        episode,
        music,
    }

    public enum SOLNOTECMediaPlayerState
    {
        stopped,
        playing,
        paused,
        buffering,
    }
}
