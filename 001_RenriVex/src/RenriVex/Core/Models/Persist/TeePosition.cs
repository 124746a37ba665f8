/*
 * Decodes a tee's position, rotation and dynamic flag from a nested message into an immutable
 * value. Fields may come in any order, a repeated field keeps its last value, and missing ones
 * stay zero or false.
 */
using System;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>Where a hole's tee sits and how it faces.</summary>
public readonly record struct TeePosition(Vector3 Position, float Rotation, bool IsDynamic)
{
    public static TeePosition Read(ReadOnlySpan<byte> message)
    {
        var position = new Vector3();
        float rotation = 0;
        bool dynamic = false;
        var reader = new XgaReader(message);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1: position = Vector3.Read(reader.Bytes()); break;
                case 2: rotation = reader.Float(); break;
                case 3: dynamic = reader.Bool(); break;
                default: reader.Skip(); break;
            }
        }
        return new TeePosition(position, rotation, dynamic);
    }
}
