namespace Beldenix.Core.Native
{
    /// <summary>
    /// Tracking status passed, cast to int, with the advertising ID where the platform gives only
    /// whether tracking is enabled
    /// </summary>
    internal enum AdTrackingOptOutOptions
    {
        /// <summary>
        /// The user allows ad tracking
        /// </summary>
        TrackingEnabled = 0,

        /// <summary>
        /// The user has opted out of ad tracking
        /// </summary>
        UserOptOut = 1
    }
}
