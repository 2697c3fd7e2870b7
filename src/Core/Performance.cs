using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace ValheimDynasty.Core
{
    // Measurements behind "vd_perf on" / "vd_perf". With it off the cost is a single
    // branch per measured block, so the simulation keeps its instrumentation in the code.
    internal static class Perf
    {
        public static bool On;

        private sealed class Acc { public long Ticks; public long Max; public int Calls; public int Spikes; }
        private static readonly Dictionary<string, Acc> Data = new Dictionary<string, Acc>();
        private static int _frames;
        private static long _gcStart;

        /// <summary>
        /// Frames count only while measuring is on; Report divides every average by this count.
        /// </summary>
        public static void Frame() { if (On) _frames++; }

        // A block that takes longer than 8 ms counts as a spike.
        public static void Add(string name, long ticks)
        {
            if (!Data.TryGetValue(name, out Acc a)) Data[name] = a = new Acc();
            a.Ticks += ticks;
            a.Calls++;
            if (ticks > a.Max) a.Max = ticks;
            // Converts ticks to milliseconds. With a Frequency of 10,000,000, a 90,000-tick block
            // is 9 ms and counts as a spike.
            if (ticks * 1000.0 / Stopwatch.Frequency > 8) a.Spikes++;
        }

        /// <summary>
        /// Reset is the only place the GC baseline is taken. Without it, Report counts every gen-0
        /// collection since process start.
        /// </summary>
        public static void Reset() { Data.Clear(); _frames = 0; _gcStart = GC.CollectionCount(0); }

        public static string Report()
        {
            if (_frames == 0) return "Living World: no frames measured yet (vd_perf on, wait, then vd_perf).";
            double ms = 1000.0 / Stopwatch.Frequency;
            var sb = new StringBuilder();
            double frame = Data.Values.Sum(a => a.Ticks) * ms / _frames;
            sb.AppendLine($"Living World perf over {_frames} frames: {frame:0.000} ms/frame total, {GC.CollectionCount(0) - _gcStart} GCs.");
            // Lists only the 18 contexts with the most total time.
            foreach (var kv in Data.OrderByDescending(k => k.Value.Ticks).Take(18))
                sb.AppendLine($"  {kv.Key,-28} {kv.Value.Ticks * ms / _frames,8:0.000} ms/frame  max {kv.Value.Max * ms,7:0.00} ms  {(double)kv.Value.Calls / _frames,6:0.0} calls/frame  {kv.Value.Spikes} over 8 ms");
            return sb.ToString();
        }
    }

    // Isolation: a throw inside a Harmony patch or a module tick must not crash the game.
    // Each distinct failure is reported only once.
    internal static class Safe
    {
        private static readonly HashSet<string> Reported = new HashSet<string>();

        public static void Run(string context, Action action)
        {
            long t0 = Perf.On ? Stopwatch.GetTimestamp() : 0;
            try { action(); }
            catch (Exception ex) { Report(context, ex); }
            // A zero t0 means measuring was off when the block started, so a block that straddles
            // "vd_perf on" is not recorded.
            if (Perf.On && t0 != 0) Perf.Add(context, Stopwatch.GetTimestamp() - t0);
        }

        public static T Get<T>(string context, Func<T> func, T fallback = default)
        {
            try { return func(); }
            catch (Exception ex) { Report(context, ex); return fallback; }
        }

        public static void Report(string context, Exception ex)
        {
            // The message is part of the key, so the same exception type with a different message
            // is logged again. Reported is never cleared.
            var key = context + "|" + ex.GetType().Name + "|" + ex.Message;
            if (Reported.Add(key))
                DynastyPlugin.Log?.LogError($"[{context}] {ex}");
        }
    }
}
