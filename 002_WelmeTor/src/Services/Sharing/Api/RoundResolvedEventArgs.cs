namespace WelmeTor.Services.Sharing.Api;

/// Raised once a round's players are installed (new row or transient-failure
/// retry), on whichever thread the resolve task completed on — consumers
/// marshal to the UI thread themselves if needed.
public sealed record RoundResolvedEventArgs(
    string SourceRoundId,
    IReadOnlyList<RoundPlayerSlot> Players,
    bool WasCreated,
    int ServerRoundId);
