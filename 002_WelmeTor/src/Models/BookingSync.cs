namespace WelmeTor.Models;

public record BookingSyncAdvertisement(
    bool Enabled,
    bool WorkAvailable,
    int PollIntervalSeconds,
    IReadOnlyList<int>? ScheduleMinutes = null,
    bool PollNow = false,
    bool? Fetching = null);

public record BookingSyncRelayCall(string Key, string Method, string BodyJson);

public record PendingBookingSyncRelay(
    string RequestId,
    int AccountId,
    string TeamId,
    string Kind,
    bool StopOnError,
    IReadOnlyList<BookingSyncRelayCall> Calls);

public record BookingSyncFetchItem(string VendorProjectId, string LocalDate);
