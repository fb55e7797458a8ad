/*
 * Times the mod's own work and its growth in managed memory while the PerfLog setting is on, and
 * logs a summary every 10 seconds of real time. Callers wrap a section in Begin and End. End adds
 * the elapsed time and any memory growth to per-frame buckets, indexed by the Part value. When a call
 * sees a new Time.frameCount, the previous frame is closed into running sums and maxima. Tick runs
 * once per frame and writes the summary and resets the sums once the interval has passed. A
 * separate tracker follows one teleport from TeleportStarted through TeleportTick and logs when it
 * moved, when the target area was ready and when it arrived.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;

namespace Portaler
{
    /// <summary>
    /// Measures our own cost every 10 seconds, only when the "PerfLog" setting is on, so it can be switched on by anyone having
    /// trouble: how much time and memory Portaler alone uses per frame, and how long teleports take.
    /// </summary>
    public static class Perf
    {
        private const float Interval = 10f;

        public const bool DevBuild = false;

        /// <summary>
        /// Stays false while the setting is not bound yet.
        /// </summary>
        public static bool On => Plugin.PerfLog != null && Plugin.PerfLog.Value;

        /// <summary>
        /// Order must match Names, and Count sizes every per-part array.
        /// </summary>
        public enum Part
        {
            ServerTick,
            ClientTick,
            PinScan,
            PinRefresh,
            Hide,
            Scale,
            Gui,
            Line,
            Travel,
            MapClose,
            TpStart,

            Count
        }

        /// <summary>
        /// Log labels indexed by Part; the Travel part is printed as "click".
        /// </summary>
        private static readonly string[] Names =
        {
            "srvTick", "cliTick", "pinScan", "pinRefresh", "hide", "scale", "gui", "line", "click", "mapClose", "tpStart"
        };

        // Which parts run inside another measured part (cliTick or gui); adding those to the per-frame total would count the
        // same time twice.
        private static bool Nested(int i) => i == (int)Part.PinScan || i == (int)Part.PinRefresh || i == (int)Part.Line || i == (int)Part.Travel
                                             || i == (int)Part.MapClose || i == (int)Part.TpStart;

        /// <summary>
        /// Time per part for the frame now open; several End calls in one frame add up here.
        /// </summary>
        private static readonly double[] FrameMs = new double[(int)Part.Count];
        private static long _frameAlloc;
        /// <summary>
        /// −1 means no frame is open, so the next new frame starts without closing anything.
        /// </summary>
        private static int _frame = -1;
        private static int _guiCalls;
        private static readonly double[] SumMs = new double[(int)Part.Count];
        private static readonly double[] MaxMs = new double[(int)Part.Count];
        private static readonly int[] Hits = new int[(int)Part.Count];
        private static double _sumTotal, _maxTotal, _sumFrame, _maxFrame;
        private static long _sumAlloc, _maxAlloc;
        private static int _frames;
        /// <summary>
        /// Frames closed while PortalClient.Active was true, used for the "list open" percentage.
        /// </summary>
        private static int _framesOpen;
        private static int _sumGuiCalls;
        private static float _since;
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; at a frequency of 10,000,000 this is 0.0001 ms
        /// per tick.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

        // How long a teleport takes from starting it to arriving, logged together with the quick arrival setting.
        private static bool _tracking;
        /// <summary>
        /// Seconds since the start of the teleport; −1 means that moment has not been reached.
        /// </summary>
        private static float _tpStart, _tpMoved, _tpReady;
        private static Vector3 _tpTarget;
        private static string _tpName;
        private static float _tpDistance;
        private static float _tpWorstFrame;

        public static Token Begin()
        {
            // A default Token has Valid false, so the matching End ignores it and measuring costs
            // nothing while the setting is off.
            if (!On) return default;
            return new Token { Timestamp = Stopwatch.GetTimestamp(), Memory = Profiler.GetMonoUsedSizeLong(), Valid = true };
        }

        public static void End(Part part, Token t)
        {
            if (!t.Valid) return;
            double ms = (Stopwatch.GetTimestamp() - t.Timestamp) * MsPerTick;
            long mem = Profiler.GetMonoUsedSizeLong() - t.Memory;
            // Called before adding, so time from a new frame is not booked into the previous
            // frame's buckets.
            NewFrameIfNeeded();
            FrameMs[(int)part] += ms;
            ++Hits[(int)part];
            // GC-managed memory only shrinks when the collector runs, and the collector does not run on every frame, so the
            // difference across one spot is negative as often as positive: only the growth counts as memory use.
            if (mem > 0L) _frameAlloc += mem;
            // Unity calls OnGUI several times a frame, once per GUI event, and this counts those
            // calls.
            if (part == Part.Gui) ++_guiCalls;
        }

        public static void Tick()
        {
            if (!On)
            {
                // When the setting is switched back on, the first frame then starts without
                // closing the frame left open before.
                _frame = -1;
                return;
            }
            NewFrameIfNeeded();
            _since += Time.unscaledDeltaTime;
            // The frame check keeps Report from dividing by zero.
            if (_since < Interval || _frames == 0) return;
            Report();
        }

        private static void NewFrameIfNeeded()
        {
            int frame = Time.frameCount;
            if (frame == _frame) return;
            // The first frame after a reset has nothing to close.
            if (_frame >= 0) CloseFrame();
            _frame = frame;
        }

        private static void CloseFrame()
        {
            double total = 0;
            for (int i = 0; i < FrameMs.Length; ++i)
            {
                // Nested parts still get their own sums and maxima; they are only left out of the
                // frame total.
                if (!Nested(i)) total += FrameMs[i];
                SumMs[i] += FrameMs[i];
                if (FrameMs[i] > MaxMs[i]) MaxMs[i] = FrameMs[i];
                FrameMs[i] = 0;
            }
            _sumTotal += total;
            if (total > _maxTotal) _maxTotal = total;
            double frameMs = Time.unscaledDeltaTime * 1000.0;
            _sumFrame += frameMs;
            if (frameMs > _maxFrame) _maxFrame = frameMs;
            _sumAlloc += _frameAlloc;
            if (_frameAlloc > _maxAlloc) _maxAlloc = _frameAlloc;
            _frameAlloc = 0;
            _sumGuiCalls += _guiCalls;
            _guiCalls = 0;
            ++_frames;
            if (PortalClient.Active) ++_framesOpen;
        }

        private static void Report()
        {
            var sb = new StringBuilder();
            // The percentage uses integer division; for example, 250 open frames out of 600 print
            // as 41%.
            sb.Append($"[Perf] {_since:0}s, {_frames} frames (game frame avg {_sumFrame / _frames:0.0} ms, max {_maxFrame:0} ms), list open {100 * _framesOpen / _frames}%");
            sb.Append($" | Portaler avg {_sumTotal / _frames:0.000} ms, max {_maxTotal:0.00} ms per frame");
            // The sum is first divided as a whole number of bytes per frame, then turned into KB.
            sb.Append($" | alloc avg {_sumAlloc / _frames / 1024.0:0.0} KB, max {_maxAlloc / 1024.0:0} KB per frame");
            // GUI calls are only shown when the list was open at some point.
            if (_framesOpen > 0)
                sb.Append($" | OnGUI calls {(double)_sumGuiCalls / _frames:0.0}/frame");
            sb.Append(" | ms avg/max per frame (* = part of cliTick or gui):");
            for (int i = 0; i < Names.Length; ++i)
            {
                // Parts never measured in this period are left out of the line.
                if (Hits[i] == 0) continue;
                sb.Append($" {Names[i]}{(Nested(i) ? "*" : "")} {SumMs[i] / _frames:0.000}/{MaxMs[i]:0.00}");
            }
            int pins = 0;
            // A failure to count pins is ignored so the report is still written.
            try { if (Minimap.instance != null) pins = PinCount(); } catch { }
            sb.Append($" | map pins {pins}, portals {PortalClient.Portals.Count}");
            Plugin.Log.LogInfo(sb.ToString());
            // Only the period's sums are reset; FrameMs belongs to the frame still open and is
            // kept.
            for (int i = 0; i < SumMs.Length; ++i) { SumMs[i] = 0; MaxMs[i] = 0; Hits[i] = 0; }
            _sumTotal = _maxTotal = _sumFrame = _maxFrame = 0;
            _sumAlloc = _maxAlloc = 0;
            _frames = _framesOpen = _sumGuiCalls = 0;
            _since = 0;
        }

        /// <summary>
        /// Reads the Minimap's private pin list through a field accessor bound once.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// A missing list counts as 0 pins.
        /// </summary>
        private static int PinCount() => PinsRef(Minimap.instance)?.Count ?? 0;

        public static void TeleportStarted(PortalInfo target, Vector3 exit, float distance)
        {
            if (!On) return;
            _tracking = true;
            // realtimeSinceStartup keeps counting real seconds through loading stalls and
            // time-scale changes.
            _tpStart = Time.realtimeSinceStartup;
            _tpMoved = _tpReady = -1f;
            _tpTarget = exit;
            _tpName = target.DisplayName;
            _tpDistance = distance;
            _tpWorstFrame = 0f;
        }

        public static void TeleportTick()
        {
            if (!_tracking) return;
            var player = Player.m_localPlayer;
            // If the local player is gone, tracking stops and nothing is logged.
            if (player == null) { _tracking = false; return; }
            float now = Time.realtimeSinceStartup - _tpStart;
            _tpWorstFrame = Mathf.Max(_tpWorstFrame, Time.unscaledDeltaTime);
            // "Moved" is the first frame the player stands within 10 m, measured horizontally, of
            // the exit.
            if (_tpMoved < 0f && Utils.DistanceXZ(player.transform.position, _tpTarget) < 10f) _tpMoved = now;
            // Area readiness is only checked once the player has moved.
            if (_tpReady < 0f && _tpMoved >= 0f && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(_tpTarget)) _tpReady = now;
            // The end is only accepted after half a second, so a teleport not yet flagged as
            // running right after the start does not end tracking at once.
            if (!player.IsTeleporting() && now > 0.5f)
            {
                _tracking = false;
                string moved = _tpMoved >= 0f ? $"{_tpMoved:0.0} s" : "?";
                string area = _tpReady >= 0f ? $"{_tpReady:0.0} s" : "?";
                // Moments never reached are printed as "?", and the distance is shown in km.
                Plugin.Log.LogInfo($"[Perf] Teleport to '{_tpName}' ({_tpDistance / 1000f:0.0} km): moved after {moved}, " +
                                   $"area ready after {area}, arrived after {now:0.0} s (worst frame {_tpWorstFrame * 1000f:0} ms, " +
                                   $"quick arrival {(QuickArrival.Enabled ? "on" : "off")})");
                return;
            }
            // Gives up after 60 s with a warning, so tracking can't run forever.
            if (now > 60f)
            {
                _tracking = false;
                Plugin.Log.LogWarning($"[Perf] Teleport to '{_tpName}' still running after 60 s");
            }
        }

        /// <summary>
        /// Timestamp is the Stopwatch timestamp, Memory the managed memory in use at Begin, and
        /// Valid tells End whether to record.
        /// </summary>
        public struct Token { public long Timestamp; public long Memory; public bool Valid; }
    }
}
