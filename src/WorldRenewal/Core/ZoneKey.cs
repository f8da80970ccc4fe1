/*
 * An immutable pair of zone coordinates with value equality, so it can key the visit map and hash
 * sets; Block lists the 3×3 square around a zone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WorldRenewal.Core;

// Координаты зоны мира.
public struct ZoneKey : IEquatable<ZoneKey>
{
    public ZoneKey(int x, int y)
    {
        X = x;
        Y = y;
    }

    public int X { get; }
    public int Y { get; }

    public bool Equals(ZoneKey other) => X == other.X && Y == other.Y;

    public override bool Equals(object obj) => obj is ZoneKey other && Equals(other);

    /// <summary>
    /// The hash depends only on X and Y, so keys that are equal always hash equally.
    /// </summary>
    public override int GetHashCode() => X * 73856093 ^ Y * 19349663;

    public override string ToString() =>
        X.ToString(CultureInfo.InvariantCulture) + "," + Y.ToString(CultureInfo.InvariantCulture);

    // Зона и её восемь соседей.
    public IEnumerable<ZoneKey> Block()
    {
        // Yields nine keys, dx outer and dy inner, with the zone itself fifth.
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                yield return new ZoneKey(X + dx, Y + dy);
            }
        }
    }
}
