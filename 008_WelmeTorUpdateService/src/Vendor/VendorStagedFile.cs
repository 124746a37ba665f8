namespace WelmeTor.UpdateService.Vendor;

/// <summary>One staged, hashed file - what the receipt's <c>files_staged</c> names, and what the
/// verify step reads.</summary>
internal sealed record VendorStagedFile(string Name, string Path, long Length, string Sha256);
