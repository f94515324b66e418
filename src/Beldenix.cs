/*
 * Declares the public option enums used across the ad library: an override mode, reasons for
 * cancelling an audio ad, log verbosity and user gender.
 */
using UnityEngine;

public enum OverrideMode
{
    Default = 0,
    Force = 1,
    None = 2,
}

namespace Beldenix
{
    /// <summary>
    /// Each non-zero reason is its own bit, so several reasons can be OR-ed into one uint; Unknown
    /// is zero, meaning no bit is set.
    /// </summary>
    public enum BeldenixCancelAudioAdReason : uint {
        Unknown = 0,
        NetworkError = 1 << 0,
        InvalidData = 1 << 1,
        AudioVolumeTooLowOrMuted = 1 << 2,
        AnotherAudioAdActive = 1 << 3,
        CurrentAudioAdPlayingAudio = 1 << 4
    };

    public enum BeldenixLogLevel
    {
        None = 0,
        Error = 1,
        Warning = 2,
        Debug = 3,
    }

    public enum Gender
    {
        UNDEFINED = 0,
        MALE = 1,
        FEMALE = 2,
    }
}
