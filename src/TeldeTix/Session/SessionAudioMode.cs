namespace TeldeTix.Session
{
    /// <summary>
    /// AlwaysRecordAudio is 0, so a default mode records audio without prompting.
    /// </summary>
    public enum SessionAudioMode
    {
        AlwaysRecordAudio, // don't prompt, automatically record audio
        NeverRecordAudio, // don't prompt, don't record audio
        AskUser // prompt to record audio
    }

}
