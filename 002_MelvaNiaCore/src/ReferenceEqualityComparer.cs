/*
 * Lets hash-based collections key objects by identity, ignoring any overridden Equals or
 * GetHashCode, through one shared stateless Instance.
 */
using System.Runtime.CompilerServices;

namespace MelvaNia.Core;

/// <summary>Compares by reference; net48 has no public ReferenceEqualityComparer.</summary>
internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
{
    public static ReferenceEqualityComparer Instance { get; } = new();

    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
}
