namespace SolriRen;

/// <summary>
/// Pure decision policy for the fullscreen video-surface transition.
///
/// We must not reveal the video surface as soon as it is logically parented
/// at its final bounds — LibVLCSharp on Windows can present that parent as a
/// black Win32 video child if the first playback frame has not been rendered
/// yet. Reveal only after the surface has survived two idle WinForms ticks
/// on the new host at its final bounds AND the player has emitted at least
/// one frame (or is not actually playing, so no further frame is coming),
/// or a fallback number of ticks has elapsed.
/// </summary>
internal static class FullscreenSurfaceTransitionPolicy
{
    internal const int RequiredStableTicks = 2;
    internal const int FallbackTicks = 12;

    internal static bool ShouldReveal(
        bool targetAttached,
        bool layoutReady,
        bool playerIsPlaying,
        long initialMediaTimeMs,
        long currentMediaTimeMs,
        int stableAttachedTicks,
        int elapsedTicks,
        int requiredStableTicks = RequiredStableTicks,
        int fallbackTicks = FallbackTicks)
    {
        // Ticks below one would let a surface count as stable before any idle tick has passed, so
        // the stable requirement is at least one.
        requiredStableTicks = Math.Max(1, requiredStableTicks);
        // The fallback can never come before the stable requirement; for example 2 stable and 1
        // fallback becomes 2 and 2.
        fallbackTicks = Math.Max(requiredStableTicks, fallbackTicks);

        // The fallback wins over every other check, so after the fallback tick count the surface
        // is revealed even if it is detached or no frame has arrived.
        if (elapsedTicks >= fallbackTicks)
            return true;
        if (!targetAttached || !layoutReady || stableAttachedTicks < requiredStableTicks)
            return false;
        if (!playerIsPlaying)
            return true;
        // A changed media time is taken as proof that a frame was emitted; equal times mean no
        // frame yet, so the reveal waits.
        return currentMediaTimeMs != initialMediaTimeMs;
    }
}
