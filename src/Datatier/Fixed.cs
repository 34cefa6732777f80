/*
 * Stores decimal amounts as long integers scaled by 10000, which gives four fixed decimal digits.
 * Scale multiplies a double by the scale and rounds half to even, and Unscale divides it back. The
 * long overload of Format unscales first and then renders the text. Add sums values that are
 * already scaled, so it does no rescaling.
 */
using System;
using EvsaLio.Datatier;


namespace EvsaLio.Datatier
{
    public static class Fixed
    {
        const int ScaleLength = 4;
        const long scale = 10000;

        public const long Null = 1073741824L;
        public const long Zero = 0L;

        public static long Add(params long[] args)
        {
            if (args.Length == 0) { return 0; }
            long result = 0;

            foreach (Int64 arg in args)
            {
                result += arg;
            }

            return result;
        }

        static int GetSign(double f)
        {
            if (f == 0) return 0;

            return f < 0 ? -1 : 1;
        }

        /// <summary>
        /// Rounds the magnitude and then puts the sign back, sending exact halves to the even
        /// neighbour. For 2.5 the floor is 2, which is even, so the result is 2. For 3.5 the floor
        /// is 3, which is odd, so Ceiling gives 4. For -2.5 the result is -2. Any fraction other
        /// than .5 uses Floor(magnitude + 0.5).
        /// </summary>
        static long RoundEven(double f)
        {
            var sign = GetSign(f);
            var magnitude = Math.Abs(f);
            var floor = Math.Floor(magnitude);
            var dist = magnitude - floor;

            if (dist != 0.5) { return (long)(Math.Floor(magnitude + 0.5) * sign); }

            if (floor % 2 == 1) { return (long)(Math.Ceiling(magnitude) * sign); }

            return (long)(floor * sign);
        }

        /// <summary>
        /// Example: 1.23456 * 10000 = 12345.6, which rounds to 12346.
        /// </summary>
        public static long Scale(double d)
        {
            return RoundEven(d * scale);
        }

        public static double Unscale(long f)
        {
            return f / (double)scale;
        }

        public class IntFrac
        {
            public double? Int = 0.0;
            public double? Frac = 0.0;
            public bool Neg = false;

            public override bool Equals(object other)
            {
                var o = (IntFrac)other;
                if (o == null) { return false; }

                return Neg == o.Neg && Int == o.Int && Frac == o.Frac;
            }

            public override int GetHashCode()
            {
                return (Neg, Int, Frac).GetHashCode();
            }

            public override string ToString()
            {
                return (
                    (Neg ? "-" : "") +
                    Int + Frac?.ToString().PadLeft(ScaleLength, '0')
                );
            }
        }

        /// <summary>
        /// Splits the invariant-culture text at '.' and then truncates or zero-pads the decimals,
        /// without rounding. For example, 1.23456 with 2 gives 1.23, 1.5 with 3 gives 1.500, 7 with
        /// 2 gives 7.00, and a decimalCount of 0 gives only the integer part.
        /// </summary>
        public static string Format(double d, int decimalCount)
        {
            var parts = d.ToString(System.Globalization.CultureInfo.InvariantCulture).Split('.');
            var length = parts.Length;

            if (length == 0) { return ""; }
            if (decimalCount == 0) { return parts[0]; }
            if (length == 1) { return parts[0] + "." + new string('0', decimalCount); }
            if (length == 2)
            {
                var padLength = decimalCount - parts[1].Length;
                padLength = padLength < 0 ? 0 : padLength;

                return parts[0] + "." + (
                    parts[1].Length > decimalCount ?
                    parts[1].Substring(0, decimalCount) :
                    parts[1] + new string('0', padLength)
                );
            }
            return "";
        }

        public static string Format(long f, int maxDecimals)
        {
            return Format(Unscale(f), maxDecimals);
        }
    }
}
