namespace WelmeTor.Models;

public enum UnlockDurationKind
{
    UntilBooking,
    ThisBooking,
    ThroughBooking,
    NextBookingLetIn,
    Minutes,
    EndTime,
    Absolute,
    AtLocalTime = EndTime,
    At = Absolute,
    // An end time that could not be read: an EndTime with no time, which the validation refuses.
    Invalid = EndTime,
}
