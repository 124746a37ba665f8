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
    Invalid,
    FortyMinute,
    Rest,
    Timed,
}
