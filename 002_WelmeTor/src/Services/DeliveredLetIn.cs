namespace WelmeTor.Services;

/// <summary>A let-in delivered with a heartbeat's current booking.</summary>
public sealed record DeliveredLetIn(int BookingId, string Id, DateTime AtUtc, string Form);
