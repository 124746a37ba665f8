namespace WelmeTor.Services;

/// The whole choice a projector window card carries: the direction, the hold's
/// shape, and for a set time whether a booking may end it and when it ends.
public sealed record StaffProjectorWindowChoice(bool On, string Mode, bool? YieldsToBooking, DateTime? EndUtc);
