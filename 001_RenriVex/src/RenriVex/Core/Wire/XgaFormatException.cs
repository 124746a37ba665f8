namespace RenriVex.Core.Wire;

/// <summary>An .xga file whose bytes are not the protobuf wire format its reader expects.</summary>
public sealed class XgaFormatException(string message) : Exception(message);
