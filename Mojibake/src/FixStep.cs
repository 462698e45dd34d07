/*
 * Pairs a repair action with its parameter, such as apply with unescape_html, and compares both by
 * value.
 */
using System;

namespace Mojibake;

/// <summary>
/// A single repair step recorded while fixing mojibake, for example
/// <c>(apply, unescape_html)</c>.
/// </summary>
public readonly struct FixStep : IEquatable<FixStep>
{
    public FixStep(string action, string parameter)
    {
        Action = action;
        Parameter = parameter;
    }

    public string Action { get; }

    public string Parameter { get; }

    /// <summary>
    /// Equality compares both strings ordinally and copes with the null fields of a default
    /// instance; GetHashCode combines the same two fields, so it stays consistent with this.
    /// </summary>
    public bool Equals(FixStep other) => Action == other.Action && Parameter == other.Parameter;

    public override bool Equals(object? obj) => obj is FixStep other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Action, Parameter);

    public override string ToString() => $"({Action}, {Parameter})";

    public static bool operator ==(FixStep left, FixStep right) => left.Equals(right);

    public static bool operator !=(FixStep left, FixStep right) => !left.Equals(right);
}
