// Stand-in for the game's Vector2s: only what src/ calls.
using System;

/// <summary>
/// An integer coordinate pair, equal when both fields match and hashed from both.
/// </summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object obj) => obj is Vector2s v && this == v;
    public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    public override string ToString() => x + "," + y;
}
