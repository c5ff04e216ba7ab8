/*
 * Arena geometry for the server simulation: World holds fixed sizes and limits, and an Arena holds
 * one set of walls and spawn points. Generate places random walls by rejection sampling and then
 * rebuilds spawns; BuildSpawns and BuildEdgeSpawns each fill exactly MaxPlayers points, and
 * PickSpawn, RandomFreePoint and RandomPointInCircle draw positions from them or from open space.
 * Movement goes through MoveCircle and ResolveCircle, which push circles out of walls with
 * RectF.CircleHit and then clamp them inside the arena. All randomness comes from the Rng passed
 * in, so a seeded Rng reproduces a layout when the calls come in the same order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ChaosArena
{
    // Sent as a byte in the welcome frame and the snapshot.
    public enum GameMode : byte { Chaos = 0, BattleRoyale = 1 }

    // Values of SimPlayer.State; 1 (waiting to respawn) has no name.
    public static class PlayerState
    {
        public const byte Playing = 0, Banned = 2, Spectator = 3;
    }

    public static class World
    {
        // Arena sizes: classic chaos arena, battle royale, respawn room.
        public const float ChaosW = 1600f, ChaosH = 900f;
        public const float BrW = 6200f, BrH = 3400f;
        public const float RespW = 1100f, RespH = 760f;
        public const float BasePlayerR = 18f;
        public const float BaseSpeed = 250f;
        /// <summary>
        /// Also the number of spawn points each spawn build creates.
        /// </summary>
        public const int MaxPlayers = 16;
        public const float WallPad = 4f;
        public static string ModeName(GameMode m)
        {
            // Every value other than BattleRoyale, unknown bytes included, gets the chaos-arena
            // name.
            switch (m) { case GameMode.BattleRoyale: return "БАТЛ-РОЯЛЬ"; default: return "ХАОС-АРЕНА"; }
        }
    }

    // Геометрия одной арены: свой список стен, свои точки спавна.
    public class Arena
    {
        public readonly float W, H;
        public readonly List<RectF> Walls = new List<RectF>();
        public readonly List<PointF> Spawns = new List<PointF>();
        /// <summary>
        /// Incremented by each Generate, even one that placed fewer walls than asked or none.
        /// </summary>
        public int LayoutVersion = 1;
        public Arena(float w, float h) { W = w; H = h; }
        public float CX { get { return W * 0.5f; } }
        public float CY { get { return H * 0.5f; } }

        public void Generate(Rng rng, int wallCount, float minSide, float maxSide, float gap, float spawnRadius)
        {
            Walls.Clear();
            int tries = 0;
            // Rejection sampling capped at 80 tries per requested wall, so the arena may end up
            // with fewer walls than wallCount.
            while (Walls.Count < wallCount && tries < wallCount * 80)
            {
                tries++;
                float ww = rng.Range(minSide, maxSide);
                float hh = rng.Range(minSide, maxSide);
                // About 30% of walls are stretched 2.4× on one random axis, then each side is
                // capped at 30% of the arena size.
                if (rng.Chance(0.3f))
                {
                    if (rng.Chance(0.5f)) ww *= 2.4f; else hh *= 2.4f;
                }
                ww = Math.Min(ww, W * 0.30f);
                hh = Math.Min(hh, H * 0.30f);
                // Draws a centre at least 70 plus half the size from each edge, then shifts by
                // half the size to get the top-left corner.
                float rx = rng.Range(70 + ww * 0.5f, W - 70 - ww * 0.5f) - ww * 0.5f;
                float ry = rng.Range(70 + hh * 0.5f, H - 70 - hh * 0.5f) - hh * 0.5f;
                var rect = new RectF(rx, ry, ww, hh);
                bool bad = false;
                for (int i = 0; i < Walls.Count; i++)
                    if (Overlaps(Walls[i], rect, gap)) { bad = true; break; }
                if (!bad) Walls.Add(rect);
            }
            LayoutVersion++;
            BuildSpawns(rng, spawnRadius);
        }
        /// <summary>
        /// True when the rectangles come within gap of each other on both axes at once. For
        /// example, a spanning x 0..100 and b starting at 120 with gap 30 are close enough on x, so
        /// only the y test can keep them apart.
        /// </summary>
        private static bool Overlaps(RectF a, RectF b, float gap)
        {
            return a.X - gap < b.Right && b.X - gap < a.Right
                && a.Y - gap < b.Bottom && b.Y - gap < a.Bottom;
        }
        /// <summary>
        /// For each slot, makes up to 60 tries at a point spread evenly over a disc (the square
        /// root evens out the area), kept 70 from the edges and accepted when clear of walls by 36
        /// (BasePlayerR + 18). A slot with no success gets a point within 60 of the centre without
        /// any wall check.
        /// </summary>
        public void BuildSpawns(Rng rng, float radiusFromCenter)
        {
            Spawns.Clear();
            for (int s = 0; s < World.MaxPlayers; s++)
            {
                bool placed = false;
                for (int t = 0; t < 60; t++)
                {
                    float a = rng.NextFloat() * MathX.TwoPi;
                    float r = radiusFromCenter * (float)Math.Sqrt(rng.NextFloat());
                    float x = MathX.Clamp(CX + (float)Math.Cos(a) * r, 70, W - 70);
                    float y = MathX.Clamp(CY + (float)Math.Sin(a) * r, 70, H - 70);
                    if (FreeSpot(x, y, World.BasePlayerR + 18f))
                    {
                        Spawns.Add(new PointF(x, y));
                        placed = true;
                        break;
                    }
                }
                if (!placed) Spawns.Add(new PointF(CX + rng.Range(-60, 60), CY + rng.Range(-60, 60)));
            }
        }
        public bool FreeSpot(float x, float y, float r)
        {
            // A point closer than r to the arena border fails, just as one near a wall does.
            if (x < r || y < r || x > W - r || y > H - r) return false;
            float nx, ny, pen;
            for (int i = 0; i < Walls.Count; i++)
                if (Walls[i].CircleHit(x, y, r, out nx, out ny, out pen)) return false;
            return true;
        }
        public void PickSpawn(Rng rng, int slot, out float x, out float y)
        {
            // An out-of-range slot, negative included, is replaced by a random one.
            if (slot < 0 || slot >= Spawns.Count) slot = rng.Next(Spawns.Count);
            // The jitter of up to 28 each way can land in a wall or past the border; ResolveCircle
            // then moves the point back.
            x = Spawns[slot].X + rng.Range(-28, 28);
            y = Spawns[slot].Y + rng.Range(-28, 28);
            ResolveCircle(ref x, ref y, World.BasePlayerR);
        }
        /// <summary>
        /// Up to 80 evenly spread tries; if all fail, the unchecked arena centre is returned.
        /// </summary>
        public void RandomFreePoint(Rng rng, out float x, out float y)
        {
            x = CX; y = CY;
            for (int t = 0; t < 80; t++)
            {
                float a = rng.Range(70, W - 70), b = rng.Range(70, H - 70);
                if (FreeSpot(a, b, World.BasePlayerR + 16f)) { x = a; y = b; return; }
            }
        }
        /// <summary>
        /// Each point lies margin to margin+220 in from a random side: 0 top, 1 right, 2 bottom, 3
        /// left. It must be clear by BasePlayerR + 22, and after 80 failures it falls back to a
        /// spot near the top-left corner without a wall check.
        /// </summary>
        public void BuildEdgeSpawns(Rng rng, float margin)
        {
            Spawns.Clear();
            for (int s = 0; s < World.MaxPlayers; s++)
            {
                bool placed = false;
                for (int t = 0; t < 80 && !placed; t++)
                {
                    int side = rng.Next(4);
                    float p = rng.Range(margin, margin + 220);
                    float x, y;
                    if (side == 0) { x = rng.Range(margin, W - margin); y = p; }
                    else if (side == 1) { x = W - p; y = rng.Range(margin, H - margin); }
                    else if (side == 2) { x = rng.Range(margin, W - margin); y = H - p; }
                    else { x = p; y = rng.Range(margin, H - margin); }
                    if (FreeSpot(x, y, World.BasePlayerR + 22f)) { Spawns.Add(new PointF(x, y)); placed = true; }
                }
                if (!placed) Spawns.Add(new PointF(margin + rng.Range(0, 120), margin + rng.Range(0, 120)));
            }
        }
        /// <summary>
        /// Uses the same disc sampling as BuildSpawns around (cx, cy); after 80 failures x and y
        /// stay at (cx, cy).
        /// </summary>
        public void RandomPointInCircle(Rng rng, float cx, float cy, float radius, out float x, out float y)
        {
            x = cx; y = cy;
            for (int t = 0; t < 80; t++)
            {
                float a = rng.NextFloat() * MathX.TwoPi;
                float r = radius * (float)Math.Sqrt(rng.NextFloat());
                float px = MathX.Clamp(cx + (float)Math.Cos(a) * r, 70, W - 70);
                float py = MathX.Clamp(cy + (float)Math.Sin(a) * r, 70, H - 70);
                if (FreeSpot(px, py, World.BasePlayerR + 16f)) { x = px; y = py; return; }
            }
        }
        // New positions for every wall (layout shift); walls not yet replaced still block placement
        public List<RectF> MakeShiftTargets(Rng rng, float minSide, float maxSide, float gap)
        {
            var list = new List<RectF>();
            int tries = 0;
            // Target i is meant to replace Walls[i]; up to 120 tries per wall.
            while (list.Count < Walls.Count && tries < Walls.Count * 120)
            {
                tries++;
                float ww = rng.Range(minSide, maxSide);
                float hh = rng.Range(minSide, maxSide);
                if (rng.Chance(0.3f))
                {
                    if (rng.Chance(0.5f)) ww *= 2.2f; else hh *= 2.2f;
                }
                ww = Math.Min(ww, W * 0.3f);
                hh = Math.Min(hh, H * 0.3f);
                float rx = rng.Range(70 + ww * 0.5f, W - 70 - ww * 0.5f) - ww * 0.5f;
                float ry = rng.Range(70 + hh * 0.5f, H - 70 - hh * 0.5f) - hh * 0.5f;
                var rect = new RectF(rx, ry, ww, hh);
                bool bad = false;
                for (int i = 0; i < Walls.Count; i++)
                    if (i >= list.Count && Overlaps(Walls[i], rect, gap)) { bad = true; break; }
                if (!bad)
                {
                    for (int i = 0; i < list.Count; i++) if (Overlaps(list[i], rect, gap)) { bad = true; break; }
                    if (!bad) list.Add(rect);
                }
            }
            while (list.Count < Walls.Count) list.Add(Walls[list.Count]);
            // Walls left without a new target keep their current rectangle, so the list always has
            // exactly Walls.Count entries.
            return list;
        }
        public void ResolveCircle(ref float x, ref float y, float r)
        {
            // Two passes, because pushing out of one wall can push into another; in tight spots an
            // overlap may remain after the second pass.
            for (int iter = 0; iter < 2; iter++)
            {
                for (int i = 0; i < Walls.Count; i++)
                {
                    float nx, ny, pen;
                    if (Walls[i].CircleHit(x, y, r, out nx, out ny, out pen))
                    {
                        x += nx * pen;
                        y += ny * pen;
                    }
                }
            }
            // Keeps the centre at least r+4 from every border; this last clamp can move the circle
            // back into a wall that lies near the edge.
            if (x < r + 4) x = r + 4;
            if (y < r + 4) y = r + 4;
            if (x > W - r - 4) x = W - r - 4;
            if (y > H - r - 4) y = H - r - 4;
        }
        /// <summary>
        /// The input direction is normalized, so diagonal moves are no faster. For example, mx 1,
        /// my 1, speed 250 and dt 0.02 move about 3.54 on each axis. Near-zero input skips the move
        /// but still resolves collisions, and invert reverses the direction.
        /// </summary>
        public void MoveCircle(float mx, float my, bool invert, float speed, float radius, float dt,
            ref float x, ref float y)
        {
            float len = (float)Math.Sqrt(mx * mx + my * my);
            if (len > 0.001f)
            {
                mx /= len; my /= len;
                if (invert) { mx = -mx; my = -my; }
                x += mx * speed * dt;
                y += my * speed * dt;
            }
            ResolveCircle(ref x, ref y, radius);
        }

        // bullet vs walls: circle overlap with any wall, returns the push-out normal
        public bool BulletHitsWall(float x, float y, float r, out float nx, out float ny)
        {
            // Returns the normal of the first overlapping wall in list order; later walls are not
            // checked.
            nx = 0; ny = 0;
            for (int i = 0; i < Walls.Count; i++)
            {
                float pen;
                if (Walls[i].CircleHit(x, y, r, out nx, out ny, out pen)) return true;
            }
            return false;
        }
        // crude line-of-sight: samples points along segment
        public bool LineBlocked(float x1, float y1, float x2, float y2)
        {
            // Tests 15 interior points at t = 1/16 through 15/16, skipping both endpoints. The
            // spacing is 1/16 of the segment, for example 100 units on a 1600-long line.
            const int steps = 16;
            for (int i = 1; i < steps; i++)
            {
                float t = i / (float)steps;
                float px = x1 + (x2 - x1) * t, py = y1 + (y2 - y1) * t;
                for (int w = 0; w < Walls.Count; w++)
                    if (Walls[w].Contains(px, py)) return true;
            }
            return false;
        }
    }
}
