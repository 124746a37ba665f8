/*
 * Decodes protobuf wire format straight from a byte span without copying. A caller loops on Next,
 * which reads each tag into Field and WireType, then calls exactly one typed reader or Skip, and
 * that call moves the private position past the value. Calling two readers for one tag, or none,
 * would misread every field after it. Every read checks the wire type and the bounds of the span,
 * and throws XgaFormatException rather than read past the end.
 */
using System.Buffers.Binary;
using System.Text;

namespace RenriVex.Core.Wire;

/// <summary>
/// Forward-only reader of protobuf wire format over a span: <see cref="Next"/>
/// moves to the next field's tag, then exactly one of the value readers or
/// <see cref="Skip"/> consumes its value.
/// </summary>
public ref struct XgaReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _pos;

    public XgaReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _pos = 0;
        Field = 0;
        WireType = WireType.Varint;
    }

    public int Field { get; private set; }
    public WireType WireType { get; private set; }

    public bool Next()
    {
        // Ending exactly at the end of the span is a normal end of message; a tag that is cut
        // short still throws inside Varint.
        if (_pos >= _data.Length) return false;
        ulong tag = Varint();
        // The low three bits of the tag are the wire type and the rest is the field number: tag
        // 0x1A (26) gives field 3 and wire type 2, length-delimited.
        Field = (int)(tag >> 3);
        WireType = (WireType)(tag & 7);
        // Field 0 and wire types 6 and 7 are not defined by protobuf, so they are rejected here
        // instead of being skipped.
        if (Field == 0 || (int)WireType > 5)
            throw new XgaFormatException($"invalid tag {tag} at offset {_pos}");
        return true;
    }

    public void Skip()
    {
        switch (WireType)
        {
            case WireType.Varint: Varint(); break;
            case WireType.Fixed64: Take(8); break;
            case WireType.LengthDelimited: Bytes(); break;
            case WireType.Fixed32: Take(4); break;
            // A group is skipped field by field until the EndGroup with the same number; a nested
            // group skips itself through the recursive Skip call, and running out of data ends the
            // loop.
            case WireType.StartGroup:
                int field = Field;
                while (Next() && !(WireType == WireType.EndGroup && Field == field)) Skip();
                break;
            case WireType.EndGroup: break;
        }
    }

    public float Float()
    {
        Expect(WireType.Fixed32);
        // Fixed32 is four little-endian bytes, so the float reads the same on any host byte order.
        return BinaryPrimitives.ReadSingleLittleEndian(Take(4));
    }

    /// <summary>
    /// Every varint is decoded as 64 bits, so Int32 keeps only the low 32 bits of the value.
    /// </summary>
    public int Int32() { Expect(WireType.Varint); return (int)Varint(); }
    public long Int64() { Expect(WireType.Varint); return (long)Varint(); }
    public bool Bool() { Expect(WireType.Varint); return Varint() != 0; }
    public string String() => Encoding.UTF8.GetString(Bytes());

    public ReadOnlySpan<byte> Bytes()
    {
        Expect(WireType.LengthDelimited);
        ulong length = Varint();
        // The length is checked against the bytes left before the cast, so the cast to int cannot
        // overflow.
        if (length > (ulong)(_data.Length - _pos))
            throw new XgaFormatException($"field {Field} runs past the end of its message");
        return Take((int)length);
    }

    private void Expect(WireType type)
    {
        if (WireType != type)
            throw new XgaFormatException($"field {Field} is {WireType}, expected {type}");
    }

    private ReadOnlySpan<byte> Take(int n)
    {
        if (n > _data.Length - _pos)
            throw new XgaFormatException($"field {Field} runs past the end of its message");
        var slice = _data.Slice(_pos, n);
        _pos += n;
        return slice;
    }

    private ulong Varint()
    {
        ulong value = 0;
        // Each byte carries seven bits, lowest first, and a set high bit means more follow: 0xAC
        // 0x02 gives 0x2C + (0x02 << 7) = 44 + 256 = 300.
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (_pos >= _data.Length) throw new XgaFormatException("varint runs past the end of its message");
            byte b = _data[_pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
        // Reached only when ten bytes in a row all have their continuation bit set.
        throw new XgaFormatException("varint longer than 64 bits");
    }
}
