using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CourseTools.Extract;

// Views over inline-array buffers as their element type: a read-only span of the first
// elements, or a reference to one element.
internal static class UnsafeEx
{
    internal static ReadOnlySpan<TElement> InlineArrayAsReadOnlySpan<TBuffer, TElement>(in TBuffer buffer, int length)
        => MemoryMarshal.CreateReadOnlySpan(in Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer)), length);

    internal static ref TElement InlineArrayElementRef<TBuffer, TElement>(ref TBuffer buffer, int index)
        => ref Unsafe.Add(ref Unsafe.As<TBuffer, TElement>(ref buffer), index);
}
