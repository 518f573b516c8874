/*
 * Helpers that step seek position, volume and mute on a LibVLCSharp MediaPlayer and return the
 * value they set; a null player is ignored and gives 0 or false.
 */
using LibVLCSharp.Shared;

namespace SolriRen;

internal static class MediaPlayerCommands
{
    internal const long SeekStepMs = 5000L;
    internal const int VolumeStepPercent = 5;

    internal static long SeekRelativeMs(MediaPlayer player, long deltaMs)
    {
        if (player == null)
            return 0L;

        // A length of zero or below means unknown, and then only the lower bound of 0 applies.
        // Example: time 3000 with delta -5000 gives 0; length 60000 and time 58000 with +5000
        // gives 60000.
        var duration = Math.Max(0L, player.Length);
        var target = Math.Max(0L, player.Time + deltaMs);
        if (duration > 0L)
            target = Math.Min(target, duration);

        player.Time = target;
        return target;
    }

    internal static int AdjustVolumePercent(MediaPlayer player, int delta)
    {
        if (player == null)
            return 0;

        // Volume is kept within 0 to 100, so +5 at 98 sets 100.
        var volume = Math.Clamp(player.Volume + delta, 0, 100);
        player.Volume = volume;
        return volume;
    }

    internal static bool ToggleMute(MediaPlayer player)
    {
        if (player == null)
            return false;

        player.Mute = !player.Mute;
        return player.Mute;
    }
}
