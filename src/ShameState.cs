/*
 * Keeps the local player's shame record and moves it between three stores: the Player's custom
 * data, a per-profile text file, and the networked values that ShameSync publishes. ShameRecord
 * holds one look and converts it to and from a pipe-separated string, reading both v3 and older v2
 * text. LoadFor runs when a Player appears and decides which stored copy wins. RegisterDeath
 * freezes the outgoing look into DeathLook and rolls the next one into Current. RequestReset
 * clears the look, waiting for a loaded profile if needed, and the methods here that change
 * Current all end by calling Persist, which writes every store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LoinclothOfShame
{
    internal sealed class ShameRecord
    {
        /// <summary>
        /// False means the vanilla look: Resolve shows no tint, whatever the other fields hold.
        /// </summary>
        public bool HasColor;
        public Color Color = Color.white;
        public Color Color2 = Color.white;
        public ShamePattern Pattern;
        public UndieStyle Style;
        public bool Naked;
        public int TotalDeaths;

        static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);
        static string I(int v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Writes v3|colour|colour2|pattern|deaths|style, with six-digit hex colours and integer
        /// enums; for example, red, pattern 0, three deaths and style 0 gives
        /// "v3|FF0000|FFFFFF|0|3|0".
        /// </summary>
        public string Serialize()
        {
            // Vanilla and naked records keep only the death count; colours, pattern and style
            // aren't written, so they come back as defaults.
            if (!HasColor) return $"v3|-|-|0|{I(TotalDeaths)}";
            if (Naked) return $"v3|NAKED|-|0|{I(TotalDeaths)}";
            // the sixth field ("style") is a later addition — older builds ignore it
            return $"v3|{Hex(Color)}|{Hex(Color2)}|{I((int)Pattern)}|{I(TotalDeaths)}|{I((int)Style)}";
        }

        /// <summary>
        /// A naked record overrides the style's noun.
        /// </summary>
        public string Noun => Naked ? "loincloths" : LoinclothOfShamePlugin.StyleNoun(Style);

        public string DisplayName
        {
            get
            {
                // A naked look ignores colours and pattern entirely.
                if (Naked) return "NO";
                var a = LoinclothOfShamePlugin.NameOf(Color);
                if (Pattern == ShamePattern.Solid) return a;
                return $"{a} & {LoinclothOfShamePlugin.NameOf(Color2)} {LoinclothOfShamePlugin.PatternAdjective(Pattern)}";
            }
        }

        /// <summary>
        /// Returns null for empty text or an unknown version. A record without the style field
        /// keeps the enum's default style.
        /// </summary>
        public static ShameRecord Deserialize(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Trimmed so a trailing newline from a file doesn't stick to the last field.
            var p = s.Trim().Split('|');
            var r = new ShameRecord();

            if (p[0] == "v3" && p.Length >= 5)
            {
                // '-' marks no colour; text that fails to parse also leaves HasColor false, yet
                // the record and its death count are still returned.
                if (p[1] != "NAKED" && p[1] != "-" && ColorUtility.TryParseHtmlString("#" + p[1], out var color))
                {
                    r.HasColor = true;
                    r.Color = color;
                    if (ColorUtility.TryParseHtmlString("#" + p[2], out var color2)) r.Color2 = color2;
                    // Pattern numbers that IsClassic rejects leave the default pattern.
                    if (int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pat) && LoinclothOfShamePlugin.IsClassic(pat))
                        r.Pattern = (ShamePattern)pat;
                    if (p.Length >= 6 && int.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var style))
                        r.Style = (UndieStyle)style;
                }
                else if (p[1] == "NAKED") r.HasColor = r.Naked = true;
                // A bad count leaves TotalDeaths at 0.
                int.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.TotalDeaths);
                return r;
            }

            // v2 stored only a colour and the death count
            if (p[0] == "v2" && p.Length >= 4)
            {
                if (p[1] != "NAKED" && p[1] != "-" && ColorUtility.TryParseHtmlString("#" + p[1], out var color))
                {
                    r.HasColor = true;
                    r.Color = color;
                }
                else if (p[1] == "NAKED") r.HasColor = r.Naked = true;
                // Field 2 is skipped; field 3 holds the count.
                int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.TotalDeaths);
                return r;
            }

            // Unknown versions, and v3 or v2 text with too few fields, give null.
            return null;
        }
    }

    internal static class ShameState
    {
        // Survives version bumps and file moves, follows the character
        internal const string CustomDataKey = "TelmeRa.LoinclothOfShame";

        /// <summary>
        /// Never null here; it holds the next look to wear, not the one just died in.
        /// </summary>
        public static ShameRecord Current { get; private set; } = new ShameRecord();
        /// <summary>
        /// Stays 0 until LoadFor or RegisterDeath sets it; Resolve compares it with the live
        /// profile id.
        /// </summary>
        public static long CurrentProfileId { get; private set; }
        public static bool PendingAnnouncement;

        // What the player died wearing — frozen at the moment of death.
        // Current already holds the next roll.
        public static ShameRecord DeathLook { get; private set; }

        /// <summary>
        /// A field-by-field copy, so later changes to Current leave a frozen death look untouched.
        /// </summary>
        internal static ShameRecord Clone(ShameRecord r) => new ShameRecord
        {
            HasColor = r.HasColor, Color = r.Color, Color2 = r.Color2,
            Pattern = r.Pattern, Style = r.Style, Naked = r.Naked, TotalDeaths = r.TotalDeaths
        };

        private static bool _resetPending;

        /// <summary>
        /// Without a local player or a loaded profile the reset is only flagged, and LoadFor
        /// applies it once a player is loaded.
        /// </summary>
        public static void RequestReset()
        {
            var p = Player.m_localPlayer;
            if (p == null || CurrentProfileId == 0L) { _resetPending = true; return; }
            ApplyReset(p);
        }

        /// <summary>
        /// Only HasColor and Naked are cleared; colours, pattern, style and the death count stay,
        /// so later deaths keep counting from the same total.
        /// </summary>
        private static void ApplyReset(Player player)
        {
            _resetPending = false;
            Current.HasColor = false;
            Current.Naked = false;
            DeathLook = null;
            Persist(player);
            ShameAnnouncer.Center("Your loincloth has been washed. Back to vanilla.");
            LoinclothOfShamePlugin.Log?.LogInfo("Shame reset to vanilla");
        }

        static readonly FieldInfo _customDataField =
            AccessTools.Field(typeof(Player), "m_customData");

        internal static Dictionary<string, string> GetCustomData(Player player)
        {
            // Null means no custom data can be reached, and callers skip that store.
            if (player == null || _customDataField == null) return null;
            try { return _customDataField.GetValue(player) as Dictionary<string, string>; }
            catch { return null; }
        }

        internal static ShameRecord ReadFromPlayer(Player player)
        {
            var d = GetCustomData(player);
            return d != null && d.TryGetValue(CustomDataKey, out var s) ? ShameRecord.Deserialize(s) : null;
        }

        private static void WriteToPlayer(Player player, ShameRecord rec)
        {
            var d = GetCustomData(player);
            if (d != null) d[CustomDataKey] = rec.Serialize();
        }

        // Valheim replaces the whole Player on character select, so m_customData
        // comes back empty — a file in the BepInEx config folder is the fallback.
        static string SaveDir => Path.Combine(BepInEx.Paths.ConfigPath, "LoinclothOfShame");
        static string SavePath(long id) => Path.Combine(SaveDir, $"shame_{id}.txt");
        /// <summary>
        /// Older .dat files lived next to the plugin assembly; they are only read, never written.
        /// </summary>
        static string LegacyPath(long id) =>
            Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", $"shame_{id}.dat");

        internal static ShameRecord ReadFromFile(long id)
        {
            if (id == 0L) return null;
            try
            {
                // The current file wins over the legacy one when both exist; any I/O error is
                // logged and reads as no record.
                if (File.Exists(SavePath(id))) return ShameRecord.Deserialize(File.ReadAllText(SavePath(id)));
                if (File.Exists(LegacyPath(id))) return ParseLegacy(File.ReadAllText(LegacyPath(id)));
            }
            catch (Exception e) { LoinclothOfShamePlugin.Log?.LogWarning($"Couldn't read shame file: {e.Message}"); }
            return null;
        }

        private static void WriteToFile(long id, ShameRecord rec)
        {
            // Profile id 0 means no profile, so nothing is saved.
            if (id == 0L) return;
            try
            {
                Directory.CreateDirectory(SaveDir);
                File.WriteAllText(SavePath(id), rec.Serialize());
            }
            catch (Exception e) { LoinclothOfShamePlugin.Log?.LogWarning($"Couldn't save shame file: {e.Message}"); }
        }

        static ShameRecord ParseLegacy(string text)
        {
            var parts = text.Trim().Split(',');
            float[] f = new float[3];
            bool ok;
            // Three parts are r,g,b floats; six parts are three numbers whose decimal separators
            // were commas, e.g. "0,5,0,25,1,0" gives 0.5, 0.25, 1.0. The non-short-circuit & runs
            // all three parses.
            if (parts.Length == 3) ok = ParseFloat(parts[0], out f[0]) & ParseFloat(parts[1], out f[1]) & ParseFloat(parts[2], out f[2]);
            else if (parts.Length == 6)
                ok = ParseFloat(parts[0] + "." + parts[1], out f[0]) & ParseFloat(parts[2] + "." + parts[3], out f[1]) & ParseFloat(parts[4] + "." + parts[5], out f[2]);
            else ok = false;
            // A legacy colour becomes a coloured record with one death.
            return ok ? new ShameRecord { HasColor = true, Color = new Color(f[0], f[1], f[2]), TotalDeaths = 1 } : null;
        }

        internal static long LocalProfileId()
        {
            // Gives 0 when no game or profile is available.
            try { return Game.instance?.GetPlayerProfile()?.GetPlayerID() ?? 0L; }
            catch { return 0L; }
        }

        public static void LoadFor(Player player)
        {
            var pid = LocalProfileId();
            if (pid != CurrentProfileId)
            {
                // When the profile has changed, custom data wins, then the file, then a fresh
                // record.
                Current = ReadFromPlayer(player) ?? ReadFromFile(pid) ?? new ShameRecord();
                CurrentProfileId = pid;
            }
            else
            {
                // A new Player instance means m_customData came back empty; the
                // file copy survives on-machine. Never regress below the file.
                var fromPlayer = ReadFromPlayer(player);
                // Example: with Current at 4 deaths, custom data holding 3 is ignored, while
                // custom data holding 5 replaces it.
                if (fromPlayer != null && fromPlayer.TotalDeaths > Current.TotalDeaths)
                    Current = fromPlayer;
            }
            // A new Player must not keep rendering last life's death look
            DeathLook = null;
            // A deferred reset persists on its own, so the plain Persist is skipped.
            if (_resetPending) { ApplyReset(player); return; }
            Persist(player);
        }

        public static void Persist(Player player)
        {
            if (player != null)
            {
                WriteToPlayer(player, Current);
                // Other clients see the frozen death look while one exists; the stored copies
                // always hold Current.
                ShameSync.Publish(player, DeathLook ?? Current);
            }
            // Falls back to the live profile id when none is held yet.
            WriteToFile(CurrentProfileId != 0L ? CurrentProfileId : LocalProfileId(), Current);
        }

        public static LoinclothOfShamePlugin.Roll RegisterDeath(Player player)
        {
            if (CurrentProfileId == 0L) CurrentProfileId = LocalProfileId();
            // The look the player dies in is frozen here, on the character that's
            // being killed. Everything else — the count, the next roll — carries
            // on from Current as always.
            DeathLook = Clone(Current);
            // The roll is made from Current before any field below changes.
            var roll = LoinclothOfShamePlugin.RollShame(Current);
            Current.HasColor = true;
            Current.Naked = roll.Naked;
            // A naked roll keeps the previous colours, pattern and style underneath.
            if (!roll.Naked)
            {
                Current.Color = roll.Primary.Color;
                Current.Color2 = roll.Secondary.Color;
                Current.Pattern = roll.Pattern;
                // back to classic on every death, along with the new colours
                Current.Style = UndieStyle.Classic;
            }
            // Counted on every death, naked or not.
            Current.TotalDeaths++;
            PendingAnnouncement = true;
            Persist(player);
            return roll;
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same whatever the system locale.
        /// </summary>
        internal static bool ParseFloat(string s, out float f) =>
            float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f);
    }
}
