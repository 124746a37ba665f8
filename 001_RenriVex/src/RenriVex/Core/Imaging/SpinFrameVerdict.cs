namespace RenriVex.Core.Imaging;

using UiTools.Status;

/// <summary>The verdict over the gauge output: one verdict status line, the status lines it is
/// handed, and the sentence the operator acts on</summary>
public sealed record SpinFrameVerdict(
    StatusLine Verdict,
    IReadOnlyList<StatusLine> Lines,
    string Advice);
