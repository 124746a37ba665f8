using SelraVik.Core;

namespace SelraVik.Host;

/// <summary>One of the two applications the sequence may launch.</summary>
public enum JalleliaChainRole { LaunchMonitor, Simulator }
