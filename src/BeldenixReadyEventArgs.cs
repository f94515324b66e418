namespace Beldenix
{
    /// <summary>
    /// Argument of BeldenixEvents.ReadyEvent.
    /// </summary>
    public class BeldenixReadyEventArgs
    {
    }
}
