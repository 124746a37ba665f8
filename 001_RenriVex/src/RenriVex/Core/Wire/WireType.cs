/*
 * Field encodings numbered as in the protobuf wire format, 0 through 5.
 */
namespace RenriVex.Core.Wire;

public enum WireType
{
    Varint = 0,
    Fixed64 = 1,
    LengthDelimited = 2,
    StartGroup = 3,
    EndGroup = 4,
    Fixed32 = 5,
}
