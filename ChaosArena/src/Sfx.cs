using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Threading;

namespace ChaosArena
{
    // Короткие синтезированные звуки. Никаких внешних файлов — каждый эффект это
    // маленький WAV, который мы собираем в памяти из частоты, шума и огибающей.
    public static class Sfx
    {
        /// <summary>
        /// Read on every Play call, so unchecking it silences new sounds at once; work items
        /// already queued still play.
        /// </summary>
        public static bool Enabled = true;

        static readonly Dictionary<string, SoundPlayer> Players = new Dictionary<string, SoundPlayer>();
        static readonly Dictionary<string, long> LastPlay = new Dictionary<string, long>();
        static bool _ready;

        public static void Init()
        {
            if (_ready) return;
            // Set before building, so a failure inside the try is not retried on every Play;
            // effects added before the failure stay usable, and later names play nothing.
            _ready = true;
            try
            {
                Add("shoot", Tone(55, 760f, 280f, 0.35f, 0.25f));
                Add("hit", Tone(70, 400f, 180f, 0.30f, 0.10f));
                Add("boom", Tone(420, 120f, 40f, 0.70f, 0.60f));
                Add("event", Tone(320, 300f, 900f, 0.40f, 0.00f));
                Add("ban", Tone(680, 900f, 60f, 0.75f, 0.30f));
                Add("pickup", Tone(180, 600f, 1200f, 0.35f, 0.00f));
                Add("round", Tone(500, 400f, 800f, 0.40f, 0.05f));
                Add("zone", Tone(520, 200f, 120f, 0.50f, 0.15f));
            }
            catch { }
        }

        static void Add(string name, byte[] wav)
        {
            var sp = new SoundPlayer(new MemoryStream(wav));
            // Loads the WAV now, during Init, rather than on the first Play.
            sp.Load();
            Players[name] = sp;
        }

        // minGapMs — чтобы очередь выстрелов не сыпала тысячами звуков подряд
        public static void Play(string name, int minGapMs)
        {
            if (!Enabled) return;
            if (!_ready) Init();
            SoundPlayer p;
            if (!Players.TryGetValue(name, out p)) return;

            long now = Environment.TickCount;
            long last;
            // Throttle per name: a call within minGapMs of the last accepted play is dropped and
            // does not move the timestamp. A gap of 0 never throttles. The unsigned difference
            // stays right when the tick count wraps.
            if (LastPlay.TryGetValue(name, out last) && (uint)(now - last) < minGapMs) return;
            LastPlay[name] = now;

            try
            {
                // Starts playback from a pool thread so the caller never waits; each name reuses
                // one SoundPlayer.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { p.Play(); } catch { }
                });
            }
            catch { }
        }

        // fSweep: f0 -> f1, шум 0..1, длительность в мс
        static byte[] Tone(int ms, float f0, float f1, float volume, float noise)
        {
            int rate = 22050;
            // Mono 16-bit PCM at 22050 Hz. For 55 ms, n = 22050 * 55 / 1000 = 1212 samples, which
            // is 2424 data bytes and 2468 bytes in all. Max keeps n at 1 or more so i / n is
            // defined.
            int n = Math.Max(1, rate * ms / 1000);
            byte[] pcm = new byte[44 + n * 2];

            // заголовок WAV
            WriteAscii(pcm, 0, "RIFF");
            BitConverter.GetBytes(36 + n * 2).CopyTo(pcm, 4);
            WriteAscii(pcm, 8, "WAVEfmt ");
            BitConverter.GetBytes(16).CopyTo(pcm, 16);
            BitConverter.GetBytes((short)1).CopyTo(pcm, 20);
            BitConverter.GetBytes((short)1).CopyTo(pcm, 22);
            BitConverter.GetBytes(rate).CopyTo(pcm, 24);
            // Byte rate is rate * 2 and block align is 2, because each frame is one 16-bit
            // channel.
            BitConverter.GetBytes(rate * 2).CopyTo(pcm, 28);
            BitConverter.GetBytes((short)2).CopyTo(pcm, 32);
            BitConverter.GetBytes((short)16).CopyTo(pcm, 34);
            WriteAscii(pcm, 36, "data");
            BitConverter.GetBytes(n * 2).CopyTo(pcm, 40);

            // Fixed seed, so an effect gets the same noise on every run.
            var rnd = new Random(ms * 31 + (int)f0);
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;                      // 0..1 по времени
                float f = f0 + (f1 - f0) * t;                // линейный свип
                // Phase is accumulated per sample so the sweep stays continuous.
                phase += f / rate * MathX.TwoPi;
                // огибающая: быстрый подъём, линейный спад
                float env = (1f - t) * (t < 0.02f ? t / 0.02f : 1f);
                float sample = (float)Math.Sin(phase) * (1f - noise)
                             + ((float)(rnd.NextDouble() * 2.0 - 1.0)) * noise;
                // With noise in 0..1 the mix stays within ±1. The 0.8 factor keeps the loudest
                // effect (volume 0.75) at 0.6 of full scale.
                sample *= volume * env * 0.8f;

                int v = (int)(Math.Max(-1f, Math.Min(1f, sample)) * 32767);
                BitConverter.GetBytes((short)v).CopyTo(pcm, 44 + i * 2);
            }
            return pcm;
        }

        static void WriteAscii(byte[] buf, int off, string s)
        {
            // Writes only the low byte of each char, so it is meant for the ASCII chunk tags.
            for (int i = 0; i < s.Length; i++) buf[off + i] = (byte)s[i];
        }
    }
}
