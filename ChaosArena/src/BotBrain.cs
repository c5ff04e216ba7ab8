/*
 * Turns each bot's view of the simulation into the same input a human sends: a fire flag, a
 * movement vector packed into two signed bytes, and an aim angle. Update re-plans on a timer
 * through PickTarget, then sums steering forces for combat, walls, the safe zone and arena edges
 * before normalising them. Per-bot state lives in the SimPlayer's Bot fields, while the name
 * cursor and the random generator are shared by all bots.
 */
using System;

namespace ChaosArena
{
    public static class BotBrain
    {
        static readonly string[] BotNames = {
            "Кеша","Валя","Толик","Зина","Гоша","Люся","Стас","Нюша",
            "Федя","Марго","Петрович","Клава","Юрец","Дина","Сеня","Тоха" };
        /// <summary>
        /// Incremented before use, so the first name is index 18 % 16 = 2 and later calls cycle the
        /// list, repeating after 16 names.
        /// </summary>
        static int _cursor = 17;
        public static string NextName()
        {
            _cursor++;
            return "БОТ " + BotNames[_cursor % BotNames.Length];
        }

        static readonly Rng Rng = new Rng((uint)(Environment.TickCount + 77));

        public static void Update(Sim sim, SimPlayer bot, float dt)
        {
            if (!bot.Alive) return;
            var arena = bot.ArenaOf(sim);
            // Periodic re-plan (every 220–520 ms pick target, maybe
            // change strafe — shoot only when a clear shot is lined up).
            if (sim.Now >= bot.BotNextThink)
            {
                bot.BotNextThink = sim.Now + (long)Rng.Range(220f, 520f);
                var pick = PickTarget(sim, bot);
                bot.BotTargetId = pick != null ? pick.Id : (ushort)0;
                if (Rng.Chance(0.22f)) bot.BotStrafeDir = Rng.Chance(0.5f) ? 1f : -1f;
            }
            var target = sim.FindPlayer(bot.BotTargetId);
            // цель мертва или в другой сцене — не годится
            if (target != null && (!target.Alive || target.Scene != bot.Scene)) target = null;

            float moveX = 0, moveY = 0, aim = bot.Aim;
            bool fire = false;

            if (target != null)
            {
                var dx = target.X - bot.X;
                var dy = target.Y - bot.Y;
                // The 0.01 offset keeps dist above zero, so the unit vector below never divides by
                // zero.
                var dist = (float)Math.Sqrt(dx * dx + dy * dy) + 0.01f;
                // Aim with skill-dependent inaccuracy
                float spread = (0.055f + (1f - bot.BotSkill) * 0.22f) * Math.Min(1.6f, dist / 420f + 0.4f);
                // Example: skill 0.5 at distance 420 gives (0.055 + 0.11) × 1.4 = 0.231 rad of
                // spread, so the jitter lies within ±0.1155 rad; the distance factor is capped at
                // 1.6.
                float jitter = (Rng.NextFloat() - 0.5f) * spread;
                aim = (float)Math.Atan2(dy, dx) + jitter;
                // Движение: сблизиться или в стрейф
                var nx = dx / dist; var ny = dy / dist;
                // Keeps the bot between 190 and 430 units: closer it backs off, farther it closes
                // in, and in between it circles sideways in BotStrafeDir.
                if (dist > 430f) { moveX += nx; moveY += ny; }
                else if (dist < 190f) { moveX -= nx; moveY -= ny; }
                else { moveX += -ny * bot.BotStrafeDir * 0.9f; moveY += nx * bot.BotStrafeDir * 0.9f; }
                // Боты видят стены: если прямо по курсу стена — обходим боком
                if (arena.LineBlocked(bot.X, bot.Y, bot.X + nx * 70f, bot.Y + ny * 70f))
                { moveX += -ny * 1.2f; moveY += nx * 1.2f; }
                bool los = !arena.LineBlocked(bot.X, bot.Y, target.X, target.Y);
                float off = Math.Abs(MathX.NormAngle(aim - (float)Math.Atan2(dy, dx)));
                // The angular error is the jitter's size, checked against a tolerance that grows
                // from 0.22 rad as skill drops; at skill 0.5 it is 0.26.
                if (los && off < 0.22f + (1f - bot.BotSkill) * 0.08f) fire = true;
            }
            else
            {
                // Нет цели: бродим/лутаем — новый вектор
                moveX = (float)Math.Cos(bot.BotWander); moveY = (float)Math.Sin(bot.BotWander);
                if (Rng.Chance(0.015f)) bot.BotWander += Rng.Range(-1.4f, 1.4f);
            }

            // Movement force toward the safe zone (main scene only)
            if (sim.HasZone && bot.Scene == 0)
            {
                // While the zone shrinks the bot heads for the final centre and uses the smaller
                // radius, so it moves early rather than following the current circle.
                float zcx = sim.ZoneShrinking ? sim.ZoneTargetCX : sim.ZoneCX;
                float zcy = sim.ZoneShrinking ? sim.ZoneTargetCY : sim.ZoneCY;
                float zdx = zcx - bot.X, zdy = zcy - bot.Y;
                float zd = (float)Math.Sqrt(zdx * zdx + zdy * zdy) + 0.01f;
                float zr = sim.ZoneShrinking ? Math.Min(sim.ZoneR, sim.ZoneTargetR) : sim.ZoneR;
                // Pulls start at 80% of the radius: with radius 1000, a bot 850 away gets weight
                // 1.2 and one 1100 away gets 2.8, which outweighs combat movement after
                // normalisation.
                if (zd > zr * 0.8f)
                {
                    float push = zd > zr ? 2.8f : 1.2f;
                    moveX += zdx / zd * push; moveY += zdy / zd * push;
                }
            }
            // Не биться о края
            if (bot.X < 120) moveX += 0.8f; if (bot.X > arena.W - 120) moveX -= 0.8f;
            if (bot.Y < 120) moveY += 0.8f; if (bot.Y > arena.H - 120) moveY -= 0.8f;

            var len = (float)Math.Sqrt(moveX * moveX + moveY * moveY);
            if (len > 0.001f) { moveX /= len; moveY /= len; }
            else { moveX = 0; moveY = 0; }

            // Scales the unit vector into the ±127 range of the byte input.
            var mx = (sbyte)MathX.Clamp((int)(moveX * 127), -127, 127);
            var my = (sbyte)MathX.Clamp((int)(moveY * 127), -127, 127);
            sim.SetInput(bot.Id, fire ? (byte)1 : (byte)0, mx, my, aim);
        }

        // Target selection: nearest wins, targets behind walls and other bots are penalised.
        static SimPlayer PickTarget(Sim sim, SimPlayer bot)
        {
            var arena = bot.ArenaOf(sim);
            SimPlayer best = null; float bestScore = float.MaxValue;
            for (int i = 0; i < sim.Players.Count; i++)
            {
                var p = sim.Players[i];
                if (p == bot || !p.Alive || p.Scene != bot.Scene) continue;
                float d = MathX.Dist(bot.X, bot.Y, p.X, p.Y);
                bool los = !arena.LineBlocked(bot.X, bot.Y, p.X, p.Y);
                // Example: a human 500 away behind a wall scores 760 while a visible bot 700 away
                // scores 740, so the bot is chosen; on equal scores the earlier player in the list
                // wins.
                float score = d + (los ? 0f : 260f); // visibility bias
                if (p.IsBot) score += 40f;           // prefer humans over bots
                if (score < bestScore) { bestScore = score; best = p; }
            }
            return best;
        }
    }
}
