/*
 * Shares a player's look with other clients through integer values on the player's ZDO: Publish
 * writes them when this client owns the network view, and TryRead reads them into a given record.
 * Colours travel as packed 24-bit RGB ints, with -1 meaning no colour.
 */
using UnityEngine;

namespace LoinclothOfShame
{
    internal static class ShameSync
    {
        // Must be stable across processes — string.GetHashCode is
        // randomised per run since .NET Core, which would make every
        // client compute a different hash and never read anyone's look.
        static int StableHash(string s)
        {
            // A 32-bit FNV-1a hash over the UTF-16 chars; unchecked lets the multiply wrap.
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in s) { h ^= c; h *= 16777619; }
                return h;
            }
        }

        /// <summary>
        /// Hashed once when the type loads; changing a key string means other clients no longer
        /// find the value.
        /// </summary>
        private static readonly int KEY_COLOR = StableHash("TelmeRa.LoinclothOfShame.Color");
        private static readonly int KEY_COLOR2 = StableHash("TelmeRa.LoinclothOfShame.Color2");
        private static readonly int KEY_PATTERN = StableHash("TelmeRa.LoinclothOfShame.Pattern");
        private static readonly int KEY_NAKED = StableHash("TelmeRa.LoinclothOfShame.Naked");
        private static readonly int KEY_STYLE = StableHash("TelmeRa.LoinclothOfShame.Style");

        private static ZDO GetZDO(ZNetView nview)
        {
            // No view, or one that isn't valid yet, gives no ZDO.
            if (nview == null || !nview.IsValid()) return null;
            return nview.GetZDO();
        }

        public static void Publish(Component owner, ShameRecord rec)
        {
            var nview = owner.GetComponent<ZNetView>();
            var zdo = GetZDO(nview);
            // Non-owners return without writing.
            if (zdo == null || !nview.IsOwner()) return;
            // -1 can't collide with a packed colour, which is never negative, so it marks a
            // vanilla record.
            zdo.Set(KEY_COLOR, rec.HasColor ? PackColor(rec.Color) : -1, false);
            zdo.Set(KEY_COLOR2, PackColor(rec.Color2), false);
            zdo.Set(KEY_PATTERN, (int)rec.Pattern, false);
            zdo.Set(KEY_NAKED, rec.Naked ? 1 : 0, false);
            zdo.Set(KEY_STYLE, (int)rec.Style, false);
        }

        public static bool TryRead(ZNetView nview, ShameRecord into)
        {
            var zdo = GetZDO(nview);
            if (zdo == null) return false;
            int packed = zdo.GetInt(KEY_COLOR, -1);
            // A missing colour, or -1, means no look.
            if (packed == -1) return false;
            into.HasColor = true;
            into.Color = UnpackColor(packed);
            // a second colour missing from older builds reads as white
            into.Color2 = UnpackColor(zdo.GetInt(KEY_COLOR2, 0xFFFFFF));
            int pat = zdo.GetInt(KEY_PATTERN, 0);
            into.Pattern = (ShamePattern)(LoinclothOfShamePlugin.IsClassic(pat) ? pat : 0);
            // Naked is set here rather than read, so the reused record carries nothing over from
            // an earlier read.
            into.Naked = false;
            into.Style = UndieStyle.Classic; // a plain classic tint on everyone else's screen
            return true;
        }

        public static int PackColor(Color c)
        {
            // Each channel is clamped to 0–1 and rounded to a byte, e.g. (1, 0.2, 0) gives 255,
            // 51, 0, which packs to 0xFF3300.
            int r = Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f) & 0xFF;
            int g = Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f) & 0xFF;
            int b = Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f) & 0xFF;
            return (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// Reverses PackColor; alpha comes back as 1.
        /// </summary>
        public static Color UnpackColor(int packed) => new Color(
            ((packed >> 16) & 0xFF) / 255f,
            ((packed >> 8) & 0xFF) / 255f,
            (packed & 0xFF) / 255f);
    }
}
