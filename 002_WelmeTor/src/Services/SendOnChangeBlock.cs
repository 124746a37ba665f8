namespace WelmeTor.Services;

/// <summary>
/// The site client saves a screenshot only when its pixels changed. That is the right saving
/// but it breaks the on-demand path: an explicit "take me a screenshot" against an idle bay gets
/// the same hash as the last one, so the client replied with a header and no body — and no
/// StatusCode, for which <c>HttpResponse.Success</c> reads as true — and the waiting customer
/// sat on "Getting your screenshot…" until the timeout.
///
/// Hashing only says whether to SEND: a request must always reach CaptureScreen (a still desktop
/// renders fine). Counting a screenshot as an ACTIVITY signal would be wrong for the opposite
/// reason — it would hold the session awake on an idle bay.
///
/// Dedup is judged against what the site actually HOLDS, not what was sent: advancing on send
/// suppresses the response written if the client fails between the check and the write and is
/// retried. <see cref="Offer"/> stages, and only <see cref="Delivered"/> commits — called where
/// the body has been written in full. The assignment happens BEFORE the write so a failure
/// inside it is still observed.
/// </summary>
public sealed class SendOnChangeBlock
{
    private string? _accepted;
    private string? _offered;

    public bool Changed(string hash) => hash != _accepted;

    public bool Offer(string hash)
    {
        if (!Changed(hash)) return false;
        _offered = hash;
        return true;
    }

    public void BeginBody() => _offered = null;

    public void Delivered()
    {
        if (_offered == null) return;
        _accepted = _offered;
        _offered = null;
    }
}
