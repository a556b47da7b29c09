namespace TeldeTix.Biofeedback
{
    /// <summary>
    /// Declared in TeldeTix.Biofeedback, not TeldeTix.Data, so callers need that namespace.
    /// </summary>
    public interface IScalarDataChannelEvents
    {
        event DataChannelUpdatedDelegate Updated;
    }
}
