using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Views for buffers that guarantee ordinary C# inline array layout.
/// </summary>
internal sealed class InlineArrayHelpers
{
    /// <summary>
    /// Exposes a compiler-generated inline array without copying its contents.
    /// </summary>
    /// <typeparam name="TBuffer">
    /// Concrete inline-array type. Ordinary C# inline arrays guarantee
    /// contiguous storage equal in length to the requested span.
    /// </typeparam>
    /// <typeparam name="TElement">Element type exposed to callers.</typeparam>
    /// <param name="buffer">Inline array to view.</param>
    /// <param name="length">
    /// Number of elements visible through the span. It must match the storage
    /// length declared by <typeparamref name="TBuffer"/>.
    /// </param>
    /// <returns>Read-only view aliasing the supplied buffer.</returns>
    internal static ReadOnlySpan<TElement> InlineArrayAsReadOnlySpan<
        TBuffer,
        TElement>(
        in TBuffer buffer,
        int length)
        =>
    MemoryMarshal.CreateReadOnlySpan<TElement>(
        ref Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer)),
        length);

    /// <summary>
    /// Obtains a writable reference to one element of an inline array.
    /// </summary>
    /// <typeparam name="TBuffer">
    /// Concrete inline-array type with ordinary layout.
    /// </typeparam>
    /// <typeparam name="TElement">Element type stored in the buffer.</typeparam>
    /// <param name="buffer">Inline array containing the element.</param>
    /// <param name="index">Zero-based index inside the inline array.</param>
    /// <returns>Writable reference to that element.</returns>
    internal static ref TElement InlineArrayElementRef<TBuffer, TElement>(
        ref TBuffer buffer,
        int index)
        => ref Unsafe.Add(
                ref Unsafe.As<TBuffer, TElement>(ref buffer),
                index);
}
