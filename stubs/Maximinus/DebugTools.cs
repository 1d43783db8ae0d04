// Stand-in for the engine's debug tools (Maximinus.DebugTools): the StringBuilder number
// appenders, which write digits without making strings.
using System.Text;

namespace Maximinus.DebugTools
{
    /// <summary>
    /// Writes numbers into a StringBuilder digit by digit; a float is rounded to a long scaled by
    /// 10^decimalCount, then split into whole part and zero-padded fraction.
    /// </summary>
    public static class StringBuilderExtensions
    {
        public static StringBuilder AppendNumber(this StringBuilder sb, int number)
        {
            if (number < 0) sb.Append('-');
            AppendDigits(sb, number < 0 ? -(long)number : number, 1);
            return sb;
        }

        public static StringBuilder AppendNumber(this StringBuilder sb, float number)
        {
            return AppendNumber(sb, number, 2);
        }

        public static StringBuilder AppendNumber(this StringBuilder sb, float number, int decimalCount)
        {
            long scale = 1;
            for (int i = 0; i < decimalCount; i++) scale *= 10;
            long v = (long)System.Math.Round((double)number * scale);
            if (v < 0) { sb.Append('-'); v = -v; }
            AppendDigits(sb, v / scale, 1);
            if (decimalCount > 0)
            {
                sb.Append('.');
                AppendDigits(sb, v % scale, decimalCount);
            }
            return sb;
        }

        /// <summary>Writes v with at least minDigits digits (leading zeros).</summary>
        private static void AppendDigits(StringBuilder sb, long v, int minDigits)
        {
            int digits = 1;
            for (long p = 10; p <= v && digits < 19; p *= 10) digits++;
            if (digits < minDigits) digits = minDigits;
            int start = sb.Length;
            sb.Append('0', digits);
            for (int i = sb.Length - 1; i >= start; i--, v /= 10) sb[i] = (char)('0' + v % 10);
        }
    }
}
