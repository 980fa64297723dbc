using System;
using System.Collections.Generic;

namespace KRPC.Service.StdLib
{
    // Library for decimal rounding functionality
    internal static class DecimalRounding
    {
        // ToEven and AwayFromZero treat positive and negative values symmetrically. Thus, because of the use of 2x, round(-x)==-round(x) exactly.

        private const long InfinityBits = unchecked((long)(0x7FFUL << 52));

        #region StackOverflow code

        // Values that are too large are not rounded, as any fractional component is destroyed by double precision.
        internal static double Round(double x, int digits, MidpointRule rule)
        {
            bool negative = x < 0;
            long rawDouble = BitConverter.DoubleToInt64Bits(Math.Abs(x));

            // break the input into its integer significand and power of two exponent
            ulong mantissa;
            int exponent2;
            Decompose(rawDouble, out mantissa, out exponent2);

            // scale the input by 10^digits
            double scaled = Scale(Math.Abs(x), digits);
            // At 2^54 and above the scaled double holds no fraction, and this bound keeps
            // 2*floor+1 inside a ulong.
            if (scaled >= 1L << 54)
                return x;

            // round the scaled value
            ulong floor = (ulong)Math.Floor(scaled);
            // Scale rounds, so floor may be off by one either way. Exact comparisons settle floor
            // <= |x|*10^digits < floor+1.
            while (floor > 0 && Compare(mantissa, exponent2, digits, floor, 0, 0) < 0)
                floor--;
            while (Compare(mantissa, exponent2, digits, floor + 1, 0, 0) >= 0)
                floor++;

            // Exact test against floor + 0.5, written as (2*floor+1)*2^-1. For x=2.5 and digits=0,
            // floor is 2 and 2.5 equals 5/2, so the tie goes to RoundsUp.
            int comparison = Compare(mantissa, exponent2, digits, 2 * floor + 1, -1, 0);
            ulong rounded = floor;
            if (comparison > 0 || (comparison == 0 && RoundsUp(floor, negative, rule)))
                rounded++;

            double unscaled = ToDouble(rounded, -digits);
            // Reachable with negative digits: 1.7e308 at digits -308 rounds to 2e308.
            if (double.IsInfinity(unscaled))
                throw new OverflowException("The rounded value is too large to represent");
            return (negative ? -unscaled : unscaled);
        }

        private static bool RoundsUp(ulong floor, bool negative, MidpointRule rule)
        {
            switch (rule)
            {
                case MidpointRule.ToEven:
                    return (floor % 2 != 0);
                case MidpointRule.AwayFromZero:
                    return true;
                default:
                    // Any other rule value rounds ties toward positive infinity.
                    return !negative;
            }
        }

        #endregion

        private static readonly double[] powersOfTen = {
                                                           1, 10, 100, 1000, 10000, 100000, 1E6, 1E7, 1E8, 1E9, 1E10, 1E11, 1E12, 1E13,
                                                           1E14, 1E15, 1E16, 1E17, 1E18, 1E19, 1E20, 1E21, 1E22
                                                       };

        private static double Scale(double x, int exponent10)
        {
            // Splits the exponent so each factor stays finite; 1E308 is below double.MaxValue.
            if (exponent10 > 308)
                return Scale(Scale(x, 308), exponent10 - 308);
            if (exponent10 < -308)
                return Scale(Scale(x, -308), exponent10 + 308);

            // common case
            int k = Math.Abs(exponent10);
            double scaled = k < powersOfTen.Length ? powersOfTen[k] : Math.Pow(10, k); // small powers are precomputed
            return exponent10 >= 0 ? x * scaled : x / scaled;
        }

        private static double ToDouble(ulong value, int exponent10)
        {
            if (value == 0)
                return 0;

            // First guess, might be off by a few ULPs
            long bits = BitConverter.DoubleToInt64Bits(Scale(value, exponent10));

            // Guarantee correct rounding
            while (bits > 0 && CompareToMidpoint(value, exponent10, bits - 1) < 0)
                bits--;
            while (bits < InfinityBits && CompareToMidpoint(value, exponent10, bits) > 0)
                bits++;

            // Exactly on a midpoint, take the neighbour with an even significand.
            if (bits % 2 == 1) // round to nearest even
            {
                if (bits > 0 && CompareToMidpoint(value, exponent10, bits - 1) == 0)
                    bits--;
                else if (bits < InfinityBits && CompareToMidpoint(value, exponent10, bits) == 0)
                    bits++;
            }
            return BitConverter.Int64BitsToDouble(bits);
        }

        // Scale value by 10^exponent10, and compare against (the value of) the midpoint between bits and bits+1
        private static int CompareToMidpoint(ulong value, int exponent10, long bits)
        {
            // bits is an integer mantissa with implicit exponent2
            // midpoint is an integer with implicit exponent2-1
            ulong m, m1;
            int exponent2, exponent1;
            Decompose(bits, out m, out exponent2);
            Decompose(bits + 1, out m1, out exponent1);

            // m*2^e2 + m1*2^e1 is twice the midpoint. e1 is e2, or e2+1 at a binade edge.
            ulong midpoint = m + (m1 << (exponent1 - exponent2));

            return Compare(value, 0, exponent10, midpoint, exponent2 - 1, 0);
        }

        private static void Decompose(long bits, out ulong mantissa, out int exponent)
        {
            // Bias 1023 plus 52 fraction bits gives 1075. Subnormals have no implicit bit and a
            // fixed exponent of -1074, and the sign bit is masked off.
            int rawExponent = (int)(bits >> 52) & 0x7FF;
            ulong rawSignificand = (ulong)(bits & 0xFFFFFFFFFFFFF);
            if (rawExponent == 0)
            {
                mantissa = rawSignificand; // subnormal double
                exponent = -1074;
            }
            else
            {
                mantissa = rawSignificand | 0x10000000000000; // normal double
                exponent = rawExponent - 1075;
            }
        }

        // compute the exact comparison a*2^a2*10^a10 - b*2^b2*10^b10
        private static int Compare(ulong a, int a2, int a10, ulong b, int b2, int b10)
        {
            if (a == 0 || b == 0)
                return a.CompareTo(b);

            // Aligning to the smaller exponents makes every exponent passed to Integer
            // non-negative, so the comparison is exact integer arithmetic.
            int scaled2 = Math.Min(a2, b2);
            int scaled10 = Math.Min(a10, b10);

            // we will align the integers to the min of these.
            List<uint> aInteger = Integer(a, a2 - scaled2, a10 - scaled10);
            List<uint> bInteger = Integer(b, b2 - scaled2, b10 - scaled10);

            // Both lists are trimmed of high zero words, so the longer one is larger.
            if (aInteger.Count != bInteger.Count)
                return aInteger.Count.CompareTo(bInteger.Count);

            for (int i = aInteger.Count - 1; i >= 0; i--)
            {
                if (aInteger[i] != bInteger[i])
                    return aInteger[i].CompareTo(bInteger[i]);
            }
            return 0;
        }

        // return value*(2^exponent2)*(10^exponent10) as a list of 32-bit words, least significant first
        private static List<uint> Integer(ulong value, int exponent2, int exponent10)
        {
            List<uint> result = new List<uint> { (uint)value, (uint)(value >> 32) };

            // 10^9 is the largest power of ten that fits a uint. The leftover exponent is below 9,
            // so its table entry is exact.
            while (exponent10 >= 9)
            {
                exponent10 -= 9;
                Multiply(result, 1000000000);
            }

            if (exponent10 > 0)
                Multiply(result, (uint)powersOfTen[exponent10]);

            int zeroWords = exponent2 / 32;
            int shift = exponent2 % 32;

            // This guard is needed because C# masks uint shift counts to 5 bits. With shift 0,
            // result[i] >> 32 would equal result[i], not 0.
            if (shift > 0)
            {
                uint carry = 0;
                for (int i = 0; i < result.Count; i++)
                {
                    uint saveCarry = result[i] >> (32 - shift);
                    result[i] = (result[i] << shift) | carry;
                    carry = saveCarry;
                }
                result.Add(carry);
            }

            result.InsertRange(0, new uint[zeroWords]);
            while (result.Count > 0 && result[result.Count - 1] == 0) // trim leading zeros
                result.RemoveAt(result.Count - 1);

            return result;
        }

        private static void Multiply(List<uint> words, uint factor)
        {
            ulong carry = 0;
            for (int i = 0; i < words.Count; i++)
            {
                ulong product = words[i] * (ulong)factor + carry;
                words[i] = (uint)product;
                carry = product >> 32;
            }
            if (carry > 0)
                words.Add((uint)carry);
        }
    }

    /// <summary>
    /// Enumeration of rules for rounding values with a fractional part of 0.5 (commonly known as "back/bankers rounding" or "toward even")
    /// </summary>
    public enum MidpointRule
    {
        AwayFromZero, ToEven
    }
}
