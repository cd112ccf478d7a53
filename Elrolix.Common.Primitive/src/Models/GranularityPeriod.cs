/*
 * Represents a period such as "15m" as an integer count plus a GranularityPeriodUnit, which can be
 * turned into a TimeSpan or into and out of its string form. Parsing takes the last character as
 * the unit and the rest as the count, and ToString rebuilds the same layout with a lowercase
 * letter, so "1H" is read in and written out as "1h". Equality and hashing use the unit and the
 * count, not the resulting TimeSpan.
 */
using Elrolix.Common.Primitive.Extensions;
using System;

namespace Elrolix.Common.Primitive.Models
{
    public class GranularityPeriod : IEquatable<GranularityPeriod>
    {
        public readonly GranularityPeriodUnit PeriodUnit;
        public readonly int Value;
        
        public GranularityPeriod(int value, GranularityPeriodUnit periodUnit)
        {
            PeriodUnit = periodUnit;
            Value = value;
        }

        public GranularityPeriod(string granularityString)
        {
            if (string.IsNullOrEmpty(granularityString))
            {
                throw new ArgumentException("Granularity string cannot be null or empty", nameof(granularityString));
            }
            try
            {
                var chars = granularityString.AsSpan();
                // For "15m", chars[^1] is 'm', giving Minutes, and the slice "15" gives Value 15;
                // a one-character string such as "m" leaves an empty slice that int.Parse rejects.
                PeriodUnit = chars[^1].ToGranularityPeriodUnit();
                Value = int.Parse(chars[0..(chars.Length - 1)].ToString());
            }
            catch (Exception e)
            {
                // Any failure, from either the unit letter or the number, is rethrown as
                // ArgumentException with the original exception as the inner exception.
                throw new ArgumentException($"Invalid granularity string. Must be in the format '<value><unit>', where <value> is an integer and <unit> is one of 's', 'm', 'h', or 'd'", nameof(granularityString), e);
            }
            
        }

        /// <summary>
        /// Computed on each read; for example, 2 Hours gives 02:00:00.
        /// </summary>
        public TimeSpan TimeSpan => PeriodUnit switch
        {
            GranularityPeriodUnit.Seconds => TimeSpan.FromSeconds(Value),
            GranularityPeriodUnit.Minutes => TimeSpan.FromMinutes(Value),
            GranularityPeriodUnit.Hours => TimeSpan.FromHours(Value),
            GranularityPeriodUnit.Days => TimeSpan.FromDays(Value),
            _ => throw new ArgumentOutOfRangeException(nameof(PeriodUnit), PeriodUnit, $"Unsupported {nameof(GranularityPeriodUnit)} '{PeriodUnit}'")
        };

        public static implicit operator TimeSpan(GranularityPeriod granularity) => granularity.TimeSpan;
        public static implicit operator string(GranularityPeriod granularity) => granularity.ToString();
        /// <summary>
        /// Converting from a string throws ArgumentException on malformed text, the same as the
        /// constructor.
        /// </summary>
        public static implicit operator GranularityPeriod(string granularityString) => new(granularityString);

        public static bool operator ==(GranularityPeriod left, GranularityPeriod right)
        {
            // A null left side equals only a null right side, so comparing two nulls does not
            // throw.
            if (left is null)
                return right is null;
            return left.Equals(right);
        }
        public static bool operator !=(GranularityPeriod left, GranularityPeriod right) => !(left == right);
        
        public override string ToString() => $"{Value}{PeriodUnit.ToChar()}";

        #region Equality 

        public bool Equals(GranularityPeriod other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // "60m" and "1h" are unequal even though both convert to one hour.
            return PeriodUnit == other.PeriodUnit && Value == other.Value;
        }
        
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return this.Equals((GranularityPeriod) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((int) PeriodUnit * 397) ^ Value;
            }
        }

        #endregion

        /// <summary>
        /// Any exception during parsing gives false and a null result.
        /// </summary>
        public static bool TryParse(string granularityString, out GranularityPeriod granularityPeriod)
        {
            try
            {
                granularityPeriod = new GranularityPeriod(granularityString);
                return true;
            }
            catch (Exception)
            {
                granularityPeriod = null;
                return false;
            }
        }
    }
}
