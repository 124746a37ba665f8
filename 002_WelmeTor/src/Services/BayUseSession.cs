using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Whether, and for which booking, the bay is in live use, together with the options
/// seated for that use.
/// </summary>
public sealed class BayUseSession
{
    private bool _inUse;
    private int? _admittedBookingId;

    /// <summary>
    /// Advances when use starts or ends and when a different booking takes over without
    /// continuing the current one, so a launch racing such a change can see that its
    /// options are stale.
    /// </summary>
    public int Generation { get; private set; }

    /// <summary>The booking the box is in use for now, if Jallelia has sent one.</summary>
    public int? BookingId { get; private set; }

    public BayUseOptions Options { get; private set; } = BayUseOptions.Default;

    /// <summary>
    /// Records a booking the service admitted, so Observe adopts it without reseating
    /// the neutral options.
    /// </summary>
    public void Admit(int bookingId) => _admittedBookingId = bookingId;

    /// <summary>
    /// The service pushing newer options; only taken while the bay is in use.
    /// </summary>
    public void Want(BayUseOptions options)
    {
        if (_inUse)
            Options = options;
    }

    /// <summary>
    /// Applies an observed use status and booking, and returns the current generation.
    /// </summary>
    public int Observe(BayUse use, BookingInfo? booking, BayUseOptions? options = null, bool superseding = false)
    {
        if (use != BayUse.InUse)
        {
            if (_inUse) Generation++;
            _inUse = false;
            BookingId = null;
            Options = BayUseOptions.Default;
            _admittedBookingId = null;
            return Generation;
        }

        if (!_inUse)
        {
            _inUse = true;
            Generation++;
            BookingId = booking?.Id;
            Options = options ?? BayUseOptions.Default;
            return Generation;
        }

        // A null booking keeps the current one; a changed one that was neither admitted,
        // superseding, nor a continuation reseats the neutral options.
        if (booking is not null && booking.Id != BookingId)
        {
            bool adopted = booking.Id == _admittedBookingId || superseding;
            if (booking.Id == _admittedBookingId)
                _admittedBookingId = null;
            if (!adopted && (BookingId is null
                || booking.ContinuesBookingId != BookingId))
            {
                Generation++;
                Options = BayUseOptions.Default;
            }
            BookingId = booking.Id;
        }
        return Generation;
    }
}
