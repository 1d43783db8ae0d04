// Stand-in for the engine's general helpers (Maximinus.Utils: random numbers, clamps, easing,
// debug output, Guide helpers) and its float extensions; written from the game's calls.
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Maximinus
{
    public static partial class Utils
    {
        /// <summary>Weight of the old value in the game's exponential smoothing (Lerp(target, old, w)).</summary>
        public const float OldPosWeightVal = 0.8f;

        public static void BreakDebugger()
        {
            if (Debugger.IsAttached) Debugger.Break();
        }

        public static void BreakDebugger(Exception e)
        {
            DebugOut(e);
            BreakDebugger();
        }

        public static void DebugOut(object o)
        {
            Console.Error.WriteLine(o);
        }

        public static float clampRatio(float v) { return MathHelper.Clamp(v, 0f, 1f); }
        public static float clampDoubleRatio(float v) { return MathHelper.Clamp(v, -1f, 1f); }

        // One generator per thread: the main and the parallel update threads draw at once, and a
        // reseed gives a repeatable sequence on the thread that asked for it.
        [ThreadStatic] private static Random random;
        public static Random Random { get { return random ?? (random = new Random()); } }
        public static void RandomReset() { random = new Random(); }
        public static void RandomReset(int seed) { random = new Random(seed); }

        public static float RandomRatio { get { return (float)Random.NextDouble(); } }
        public static bool RandomBool { get { return Random.Next(2) == 0; } }
        public static float RandomBetween(float min, float max) { return min + (max - min) * RandomRatio; }
        public static bool OneChanceOutOf(int n) { return Random.Next(n) == 0; }

        public static float SmoothStep(float x) { return MathHelper.SmoothStep(0f, 1f, x); }

        /// <summary>Lerps along the shorter arc; the result is in [0, 2pi).</summary>
        public static float LerpAngle(float from, float to, float amount)
        {
            float diff = MathHelper.WrapAngle(to - from);
            float a = (from + diff * amount) % MathHelper.TwoPi;
            return a < 0 ? a + MathHelper.TwoPi : a;
        }

        /// <summary>Point on the unit circle, one turn for ratio 0..1.</summary>
        public static Vector2 MoveInCircle(float ratio)
        {
            float a = ratio * MathHelper.TwoPi;
            return new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
        }

        /// <summary>Keeps only the characters both engine fonts can draw.</summary>
        public static string SafeNetName(string name)
        {
            if (name == null) return string.Empty;
            var d = MaximinusGame.Draw2D;
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (c < ' ' || c > '~') continue;
                if (d != null && (!d.Font.Characters.Contains(c) || !d.FontTitle.Characters.Contains(c))) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static void ShowMarketPlace_DontRaiseException(PlayerIndex p)
        {
            try { Guide.ShowMarketplace(p); }
            catch (Exception e) { DebugOut(e); }
        }

        public static void GuideShowGameInvite_DontRaiseException(PlayerIndex p)
        {
            try { Guide.ShowGameInvite(p, null); }
            catch (Exception e) { DebugOut(e); }
        }
    }

    /// <summary>The extension forms x.clampRatio() / x.clampDoubleRatio().</summary>
    public static class FloatExtensions
    {
        public static float clampRatio(this float v) { return Utils.clampRatio(v); }
        public static float clampDoubleRatio(this float v) { return Utils.clampDoubleRatio(v); }
    }

    public static class MyMath
    {
        /// <summary>Angle of a unit 2D vector, atan2(y, x).</summary>
        public static float AngleRadFromVectorNorm(Vector2 v) { return (float)Math.Atan2(v.Y, v.X); }

        /// <summary>Rotation about the axis through center.</summary>
        public static Matrix MatrixRotationAxisCenter(Vector3 center, Vector3 axis, float angle)
        {
            return Matrix.CreateTranslation(-center) * Matrix.CreateFromAxisAngle(axis, angle) * Matrix.CreateTranslation(center);
        }
    }

    /// <summary>
    /// Catmull-Rom spline through points[1] .. points[n-2]; the first and last points only give
    /// the end tangents. Ratio 0..1 is spread evenly over the n-3 segments.
    /// </summary>
    public class SplineTraj
    {
        private readonly Vector3[] points;

        public SplineTraj(System.Collections.Generic.List<Vector3> points)
        {
            this.points = points.ToArray();
        }

        public Vector3 GetByRatioSmooth(float ratio)
        {
            int segments = points.Length - 3;
            float s = MathHelper.Clamp(ratio, 0f, 1f) * segments;
            int i = Math.Min((int)s, segments - 1);
            return Vector3.CatmullRom(points[i], points[i + 1], points[i + 2], points[i + 3], s - i);
        }
    }
}
