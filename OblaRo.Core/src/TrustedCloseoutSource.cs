using System.Collections;

namespace OblaRo.Core;

/// <summary>Hands already validated completed sales to the close-out calculator.</summary>
public sealed class TrustedCloseoutSource<T>(params T[] items) : IEnumerable<T>
{
    private readonly IReadOnlyList<T> items = items;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
