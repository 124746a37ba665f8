namespace WelmeTor.Services.Video
{
    /// <summary>Decides how an empty video/audio source slot is narrated.</summary>
    public static class CaptureNarrationRules
    {
        public const string DisplayNotConnected = "display_not_connected";
        public const string Merged = "merged";

        /// <summary>
        /// Why there are fewer video feeds than expected: nothing connected at all, or there
        /// was something realistic to show and FFmpeg merged several streams into one.
        /// </summary>
        public static string UnresolvedReason(int candidateCount)
            => candidateCount <= 0 ? DisplayNotConnected : Merged;

        /// <summary>
        /// True when services are active or at least one source remained unresolved.
        /// </summary>
        public static bool NarratesShotSkipped(bool hasActiveServices, int unresolvedSourceCount)
            => hasActiveServices || unresolvedSourceCount > 0;

        /// <summary>
        /// True when video is enabled and at least one enabled source remains.
        /// </summary>
        public static bool NarratesStoodDown(bool videoEnabled, int enabledSourceCount)
            => videoEnabled && enabledSourceCount > 0;
    }
}
