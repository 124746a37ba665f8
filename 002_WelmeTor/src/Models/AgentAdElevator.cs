namespace WelmeTor.Models;

public record PendingVendorUpdate(string RequestId, string Product, string Action, DateTime? DeadlineAtUtc, string Note);

public record VendorAutoUpdatePolicy(bool Enabled, int? DeadlineDays, IReadOnlyList<string> Products);
