namespace SelraVik.Host;

/// <summary>
/// The installer technology behind a vendor setup program.
/// </summary>
public enum JalleliaInstallerKind { InnoSetup, Nsis }
