namespace WelmeTor.Services;

/// What a vendor-update schedule SAYS, per role scheduleWireContract (What an
/// entry says); the role vendor-update-authority reads these tokens from the
/// schedule file. Per-RECORD truth — `VendorUpdateSchedule.Product` carries one
/// of these — and per update_status frame, whose `product` is constant for the
/// whole socket (a TRACK is per session too: the app emits the half of the
/// socket it owns and never writes the half it doesn't).
///
/// `jallelia-launcher` is the launcher and the Jallelia OS; `jallelia-view` is the
/// golf app you live in, a SIBLING product.
public static class VendorProductWire
{
    public const string JalleliaLauncher = "jallelia-launcher";
    public const string JalleliaView = "jallelia-view";
    public const string Gspro = "gspro";
    public const string GsproBeta = "gspro-beta";

    /// Every token the authority recognizes. Ordinal — the wire is bytes.
    public static readonly IReadOnlyList<string> All =
    [
        JalleliaLauncher, JalleliaView, Gspro, GsproBeta,
    ];

    public static bool IsKnown(string token) =>
        token != null && All.Contains(token, StringComparer.Ordinal);

    /// The TRACK question: is this one of the two GSPro montages? (A
    /// per-SESSION fact, so only ever asked with the session's own token —
    /// never applied to a whole schedule's records, where a `jallelia-launcher`
    /// entry is not a montage just because its envelope happens to carry this
    /// frame's product.)
    public static bool IsGspro(string token) =>
        token == Gspro || token == GsproBeta;
}
