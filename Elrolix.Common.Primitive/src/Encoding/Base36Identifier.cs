/*
 * Wraps a non-negative long together with its base-36 text from the Base36 extension methods, so
 * either form can be used where the other is expected through the implicit conversions. Each
 * constructor derives the missing field, so both fields are set together.
 */
using System;

namespace Elrolix.Common.Primitive.Encoding
{
    public readonly struct Base36Identifier : IEquatable<Base36Identifier>
    {
        public readonly long Value;
        public readonly string Identifier;

        public Base36Identifier(long value)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            Value = value;
            // For example, 100 gives "2s": 100 % 36 = 28 maps to 's', then 100 / 36 = 2 maps to
            // '2'.
            Identifier = value.ToBase36Identifier();
        }

        /// <summary>
        /// The text is stored exactly as given, while Value is parsed after lowercasing, so "2S"
        /// and "2s" both give Value 100 but keep different Identifier strings.
        /// </summary>
        public Base36Identifier(string identifier)
        {
            Identifier = identifier;
            Value = identifier.FromBase36Identifier();
        }

        public static implicit operator long(Base36Identifier b) => b.Value;
        public static implicit operator string(Base36Identifier b) => b.Identifier;
        public static implicit operator Base36Identifier(long b) => new(b);
        public static implicit operator Base36Identifier(string b) => new(b);

        /// <summary>
        /// The == operators compare only Value, but Equals(Base36Identifier) also needs equal
        /// Identifier text, so "2S" == "2s" is true while Equals returns false.
        /// </summary>
        public static bool operator ==(Base36Identifier id, Base36Identifier other) => id.Value == other.Value;
        public static bool operator !=(Base36Identifier id, Base36Identifier other) => !(id == other);

        public static bool operator ==(Base36Identifier id, long value) => id.Value == value;
        public static bool operator !=(Base36Identifier id, long value) => !(id == value);

        public static bool operator ==(Base36Identifier id, string value) => id.Identifier == value;
        public static bool operator !=(Base36Identifier id, string value) => !(id == value);

        #region IEquatable implementation

        public bool Equals(long other) => Value == other;
        public bool Equals(string other) => Identifier == other;
        public bool Equals(Base36Identifier other) => Identifier == other.Identifier && Value == other.Value;
        public override bool Equals(object obj)
        {
            if (obj is Base36Identifier)
            {
                var o = (Base36Identifier)obj;
                return Equals(o);
            }

            return false;
        }

        /// <summary>
        /// Hashing both fields keeps GetHashCode consistent with Equals rather than with ==.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((Identifier != null ? Identifier.GetHashCode() : 0) * 397) ^ Value.GetHashCode();
            }
        }

        #endregion

        public override string ToString() => Identifier;
    }
}
