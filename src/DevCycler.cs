using System;
using System.Linq;
using UnityEngine;

namespace LoinclothOfShame
{
    /// <summary>
    /// A debugging aid, off unless DevCycleSeconds is above 0: every that many seconds the local
    /// look steps to the next pattern, and to the next underwear style each time the patterns come
    /// round. It is the only way to a non-classic style or an authored motif.
    /// </summary>
    internal static class DevCycler
    {
        private static readonly int PatternCount = Enum.GetValues(typeof(ShamePattern)).Cast<int>().Max() + 1;
        private static readonly int StyleCount = Enum.GetValues(typeof(UndieStyle)).Length;
        private static float _next;

        public static void Tick(Player player)
        {
            float every = LoinclothOfShamePlugin.DevCycleSeconds?.Value ?? 0f;
            if (every <= 0f) return;
            float now = Time.realtimeSinceStartup;
            if (_next <= 0f) _next = now + every;
            if (now < _next) return;
            _next = now + every;

            var look = ShameState.Current;
            if (!look.HasColor || look.Naked)
            {
                look.HasColor = true;
                look.Naked = false;
                look.Color = LoinclothOfShamePlugin.Palette[1].Color;
            }
            look.Pattern = (ShamePattern)(((int)look.Pattern + 1) % PatternCount);
            if (look.Pattern == 0) look.Style = (UndieStyle)(((int)look.Style + 1) % StyleCount);
            LoinclothOfShamePlugin.Log?.LogInfo($"DevCycler: {look.DisplayName} {look.Noun} (style {look.Style})");
        }
    }
}
