/*
 * Float helpers for the simulation and an axis-aligned rectangle used for walls. MathX clamps,
 * interpolates, measures distances and wraps angles into [-Pi, Pi]. RectF gives edges, centre and
 * point containment, and CircleHit tells whether a circle overlaps the rectangle, returning a unit
 * push-out normal and a depth that together move the circle clear.
 */
using System;

namespace ChaosArena
{
    public static class MathX
    {
        public const float Pi = (float)Math.PI;
        public const float TwoPi = (float)(Math.PI * 2.0);
        /// <summary>
        /// If lo &gt; hi, values below lo give lo and all other values give hi.
        /// </summary>
        public static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
        public static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
        /// <summary>
        /// A t outside 0..1 extrapolates past a or b.
        /// </summary>
        public static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
        public static float Dist(float ax, float ay, float bx, float by)
        {
            var dx = bx - ax; var dy = by - ay;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Squared distance, for comparisons that do not need the square root.
        /// </summary>
        public static float Dist2(float ax, float ay, float bx, float by)
        {
            var dx = bx - ax; var dy = by - ay;
            return dx * dx + dy * dy;
        }
        /// <summary>
        /// Removes whole turns one at a time; for example 4 rad becomes 4 − 2π ≈ −2.28. Very large
        /// inputs loop once per turn.
        /// </summary>
        public static float NormAngle(float a)
        {
            while (a > Pi) a -= TwoPi;
            while (a < -Pi) a += TwoPi;
            return a;
        }
        /// <summary>
        /// Turns the short way across the ±Pi seam, by at most maxDelta. For example, cur 3.0 and
        /// target −3.0 give d ≈ 0.28 rather than −6.0; with maxDelta 0.1 the result is 3.1.
        /// </summary>
        public static float ApproachAngle(float cur, float target, float maxDelta)
        {
            var d = NormAngle(target - cur);
            if (d > maxDelta) d = maxDelta; else if (d < -maxDelta) d = -maxDelta;
            return NormAngle(cur + d);
        }
    }

    public struct RectF
    {
        public float X, Y, W, H;
        public RectF(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
        public float Right { get { return X + W; } }
        public float Bottom { get { return Y + H; } }
        public float CX { get { return X + W * 0.5f; } }
        public float CY { get { return Y + H * 0.5f; } }
        /// <summary>
        /// Edges are inclusive.
        /// </summary>
        public bool Contains(float px, float py) { return px >= X && px <= Right && py >= Y && py <= Bottom; }
        public void NearestPoint(float px, float py, out float nx, out float ny)
        {
            nx = MathX.Clamp(px, X, Right);
            ny = MathX.Clamp(py, Y, Bottom);
        }
        // круг против прямоугольника стены: нормаль смотрит из стены наружу
        public bool CircleHit(float cx, float cy, float r, out float nx, out float ny, out float pen)
        {
            // Outputs stay zero when there is no hit.
            nx = 0; ny = 0; pen = 0;
            float qx, qy;
            NearestPoint(cx, cy, out qx, out qy);
            float dx = cx - qx, dy = cy - qy;
            float d2 = dx * dx + dy * dy;
            // Exact touching (d2 equal to r²) counts as a hit with pen 0.
            if (d2 > r * r) return false;
            // The centre is outside the wall, so the normal runs from the nearest edge point to
            // the centre. For a wall spanning x 0..100 and a circle at (110, 50) with r 18, the
            // nearest point is (100, 50), d is 10, the normal is (1, 0) and pen is 8.
            if (d2 > 0.0001f)
            {
                float d = (float)Math.Sqrt(d2);
                nx = dx / d; ny = dy / d; pen = r - d;
                return true;
            }
            // центр внутри: выталкиваем по кратчайшей оси
            float left = cx - X, right = Right - cx, top = cy - Y, bottom = Bottom - cy;
            // Picks the nearest of the four edges; ties go to the earlier one in the order left,
            // right, top, bottom. pen adds r so the whole circle clears that edge: a centre 5
            // inside the left edge with r 18 gives pen 23 along (−1, 0).
            float m = left; nx = -1; ny = 0;
            if (right < m) { m = right; nx = 1; ny = 0; }
            if (top < m) { m = top; nx = 0; ny = -1; }
            if (bottom < m) { m = bottom; nx = 0; ny = 1; }
            pen = m + r;
            return true;
        }
    }
}
