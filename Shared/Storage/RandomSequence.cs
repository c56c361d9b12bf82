using System;
using System.Globalization;

namespace CyveTor.Storage
{
    /// <summary>
    /// A sequence number with a random part, so that two places that count on from the same number
    /// make ids that differ. Two are equal when both parts are.
    /// </summary>
    public class RandomSequence : IEquatable<RandomSequence>
    {
        public int Sequence { get; }
        public int Random { get; }

        public RandomSequence(int sequence, int random)
        {
            Sequence = sequence;
            Random = random;
        }

        public RandomSequence Next() => new RandomSequence(Sequence + 1, System.Random.Shared.Next());

        public string Format() => $"{Sequence}-{Random:x8}";

        /// <summary>Reads what <see cref="Format"/> wrote; a number alone has a random part of 0. Null gives null.</summary>
        public static RandomSequence? Parse(string? text)
        {
            if (text == null)
            {
                return null;
            }

            var parts = text.Split('-');
            return new RandomSequence(
                int.Parse(parts[0], CultureInfo.InvariantCulture),
                parts.Length > 1 ? int.Parse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture) : 0);
        }

        public bool Equals(RandomSequence? other) => other != null && other.Sequence == Sequence && other.Random == Random;

        public override bool Equals(object? obj) => Equals(obj as RandomSequence);

        public override int GetHashCode() => HashCode.Combine(Sequence, Random);

        public override string ToString() => Format();
    }
}
