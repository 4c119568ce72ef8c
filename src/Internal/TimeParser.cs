using System;
using System.Globalization;
using torneTec.Veos.Libraries.VeosCore.Exceptions;

namespace torneTec.Veos.Applications.VeosSimConsole.Internal
{
    internal static class TimeParser
    {
        private const long FactorForSeconds = (long)SimulationTimeUnit.S;

        /// <summary>
        /// Parses a string representing a simulation time.
        /// It is considered a time in seconds if the given string does not end with a time unit and does not represent infinity. 
        /// Factors for defined time units: <see cref="SimulationTimeUnit"/>.
        /// 
        /// Time units can be appended or not and a whitespace between a numeric literal and time unit is allowed.
        /// 
        /// Examples: "2.5", "2.5ns", "3 s", "1.5m", "5ms", "Infinity", "max".
        /// </summary>
        /// <param name="input">The given string to parse.</param>
        /// <param name="propertyName">The name of the property, used in error messages.</param>
        /// <returns>time value in nano seconds</returns>
        public static long Parse(string input, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                throw new VeosCoreException("The following property must not be empty: " + propertyName + ".");
            }

            // Spaces are stripped and a comma is taken as the decimal point, so "2,5 ms" parses
            // the same as "2.5ms". Because the text is lower-cased, unit matching is
            // case-insensitive.
            input = input.ToLowerInvariant()
                .Replace(" ", string.Empty) // whitespaces removed
                .Replace(",", "."); // decimal separator for parsing to decimal

            if (IsInfinityValue(input))
            {
                return long.MaxValue; // represents infinity in simulation time
            }

            // The enum is walked in ascending value order. "ns", "us" and "ms" come before "s" and
            // are checked first, so "5ms" is never read as 5 with unit "s".
            foreach (SimulationTimeUnit unit in Enum.GetValues(typeof(SimulationTimeUnit)))
            {
                var lowerCaseUnit = unit.ToString().ToLower();

                if (input.EndsWith(lowerCaseUnit, StringComparison.Ordinal))
                {
                    return EvaluateNumber(input, lowerCaseUnit.Length, (long)unit, propertyName);
                }
            }

            return EvaluateNumber(input, 0, FactorForSeconds, propertyName);
        }

        private static long EvaluateNumber(string input, int unitLength, long factor, string propertyName)
        {
            if (!decimal.TryParse(input.AsSpan(0, input.Length - unitLength),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var decimalValue))
            {
                throw new VeosCoreException("The following property is not a valid number: " + propertyName + ".");
            }

            decimalValue *= factor;

            // The product is checked in decimal before the cast, so values past long.MaxValue are
            // rejected instead of wrapping. For example, "300y" is 300 × 3.1536e16 = 9.46e18,
            // which exceeds 9.22e18.
            if (decimalValue > long.MaxValue)
            {
                throw new VeosCoreException(
                    $"The following property is larger than the maximum of {long.MaxValue}: {propertyName}.");
            }

            if (decimalValue < decimal.Zero)
            {
                throw new VeosCoreException("The following property must not be negative: " + propertyName + ".");
            }

            // The cast truncates any fraction of a nanosecond, so "1.5ns" gives 1.
            return (long)decimalValue;
        }

        private static bool IsInfinityValue(string value)
        {
            // Any prefix of "infinity" or "maximum" counts, so "inf", "max" and even a lone "i" or
            // "m" mean infinity. This check runs before units are checked, so a bare "m" is never
            // read as minutes.
            return "infinity".StartsWith(value, StringComparison.InvariantCultureIgnoreCase) ||
                   "maximum".StartsWith(value, StringComparison.InvariantCultureIgnoreCase);
        }

        // ReSharper disable once InconsistentNaming
        private enum SimulationTimeUnit : long
        {
            Ns = 1L,
            Us = 1000L,
            Ms = 1000000L,
            S = 1000000000L,
            M = 60000000000L,
            H = 3600000000000L,
            D = 86400000000000L,
            /// <summary>
            /// A year is fixed at 365 days: 365 × 86400e9 ns.
            /// </summary>
            Y = 31536000000000000L
        }
    }
}
