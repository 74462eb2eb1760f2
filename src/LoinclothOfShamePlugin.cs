/*
 * Binds the plugin's settings, ties changes of three of them to TextureTinter.ClearAll and of
 * Reset to a one-shot reset request, then lets Harmony apply the patch classes nested here. Those
 * patches add a ShameRenderer to every Player in Awake, load the look and show any pending
 * announcement when the local player spawns, register a death and log its roll before the local
 * player's OnDeath, and give the character-menu preview the look read for its profile. The
 * palette, NameOf and the word tables turn a look into text, and RollShame draws the next look
 * from the palette and the classic patterns.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LoinclothOfShame
{
    /// <summary>
    /// The BepInEx plugin. Awake binds the settings and patches the game; the class also holds the
    /// palette, the words a look is told in, and the roll made on every death.
    /// </summary>
    [BepInPlugin(ShameState.CustomDataKey, "Loincloth of Shame", "1.0.0")]
    public class LoinclothOfShamePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Null until Awake assigns them; DevCycler reads DevCycleSeconds and Log through ?., so it
        /// stays off and silent before then.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> SkirtPuff, ClothDetail, Brightness, PatternSize;
        internal static ConfigEntry<bool> Reset;
        internal static ConfigEntry<float> DevCycleSeconds;

        private void Awake()
        {
            Log = Logger;
            SkirtPuff = Config.Bind("Look", "SkirtPuff", 0, "Millimetres the worn loincloth is puffed out; 0 is off");
            ClothDetail = Config.Bind("Look", "ClothDetail", 25, "How much of the cloth's own shading shows under the tint, 0 to 100");
            Brightness = Config.Bind("Look", "Brightness", 80, "Brightness of the tint, 0 to 100");
            PatternSize = Config.Bind("Look", "PatternSize", 5, "Pattern cell size; the pattern is 72 - 6 * size cells across");
            Reset = Config.Bind("Shame", "Reset", false, "Set to true to wash the look back to vanilla; the death count is kept");
            DevCycleSeconds = Config.Bind("Debug", "DevCycleSeconds", 0f, "Above 0, steps the look through every pattern and style this often");

            // The handlers are hooked only after every Bind, so the values read from the file at
            // start call ClearAll no time; only later changes do.
            EventHandler rebuild = (s, e) => TextureTinter.ClearAll();
            ClothDetail.SettingChanged += rebuild;
            Brightness.SettingChanged += rebuild;
            PatternSize.SettingChanged += rebuild;
            Reset.SettingChanged += (s, e) => CheckReset();
            // Handles Reset = true read from the file at start, which raises no SettingChanged.
            // Setting Reset.Value to false inside CheckReset does raise the event hooked just
            // above, but that second call finds false and returns, so RequestReset runs once.
            CheckReset();

            // PatchAll applies every [HarmonyPatch] class in this assembly, the four nested ones
            // below among them, with the plugin GUID as the Harmony id.
            new Harmony(ShameState.CustomDataKey).PatchAll(typeof(LoinclothOfShamePlugin).Assembly);
        }

        private static void CheckReset()
        {
            if (!Reset.Value) return;
            Reset.Value = false;
            ShameState.RequestReset();
        }

        /// <summary>The colours a look is rolled from. The second one is what DevCycler dresses a bare look in.</summary>
        internal static readonly (string Name, Color Color)[] Palette =
        {
            ("WHITE", new Color(1f, 1f, 1f)),
            ("RED", new Color(0.85f, 0.1f, 0.1f)),
            ("BLACK", new Color(0.1f, 0.1f, 0.1f)),
            ("ORANGE", new Color(1f, 0.5f, 0.05f)),
            ("YELLOW", new Color(1f, 0.92f, 0.1f)),
            ("GREEN", new Color(0.15f, 0.65f, 0.2f)),
            ("BLUE", new Color(0.15f, 0.3f, 0.85f)),
            ("PURPLE", new Color(0.5f, 0.2f, 0.7f)),
            ("PINK", new Color(1f, 0.45f, 0.7f)),
            ("BROWN", new Color(0.45f, 0.28f, 0.12f)),
        };

        /// <summary>The name of the palette colour nearest to c.</summary>
        internal static string NameOf(Color c) =>
            Palette.OrderBy(p => (p.Color.r - c.r) * (p.Color.r - c.r) + (p.Color.g - c.g) * (p.Color.g - c.g) + (p.Color.b - c.b) * (p.Color.b - c.b))
                   .First().Name;

        /// <summary>
        /// Solid, which None shares, and any value with no arm, such as a cast-in 99, read "plain".
        /// </summary>
        internal static string PatternAdjective(ShamePattern p) => p switch
        {
            ShamePattern.Stripes => "striped",
            ShamePattern.Checkers => "checkered",
            ShamePattern.PolkaDots => "polka-dotted",
            ShamePattern.Flowers => "flowery",
            ShamePattern.Hearts => "heart-print",
            ShamePattern.Skulls => "skull-print",
            _ => "plain",
        };

        /// <summary>
        /// Classic has no arm of its own and falls to the default, as does any undefined value, so
        /// both read "loincloths".
        /// </summary>
        internal static string StyleNoun(UndieStyle s) => s switch
        {
            UndieStyle.Briefs => "briefs",
            UndieStyle.Bikini => "bikini bottoms",
            UndieStyle.Thong => "thongs",
            UndieStyle.Boxers => "boxers",
            UndieStyle.None => "undies",
            _ => "loincloths",
        };

        /// <summary>A defined pattern that is not an authored motif.</summary>
        internal static bool IsClassic(int pattern) =>
            Enum.IsDefined(typeof(ShamePattern), pattern) && !Motifs.Art.ContainsKey((ShamePattern)pattern);

        /// <summary>
        /// A naked roll leaves Primary, Secondary and Pattern at their defaults, so readers check
        /// Naked first, as the death log does.
        /// </summary>
        internal sealed class Roll
        {
            public bool Naked;
            public (string Name, Color Color) Primary, Secondary;
            public ShamePattern Pattern;
        }

        /// <summary>
        /// One unseeded generator for the whole process, so rolls differ from run to run.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Solid and None share the value 0, and Distinct leaves a single 0 so plain is not
        /// weighted twice; Skulls has motif art and drops out, leaving six: Solid, Stripes,
        /// Checkers, PolkaDots, Flowers and Hearts.
        /// </summary>
        private static readonly ShamePattern[] ClassicPatterns =
            Enum.GetValues(typeof(ShamePattern)).Cast<ShamePattern>().Where(p => IsClassic((int)p)).Distinct().ToArray();

        /// <summary>
        /// One death in twenty rolls naked; otherwise a colour other than the current look's, a
        /// second colour other than the first, and a classic pattern.
        /// </summary>
        internal static Roll RollShame(ShameRecord current)
        {
            // Next(20) gives 0 to 19 and only 0 goes naked.
            if (Rng.Next(20) == 0) return new Roll { Naked = true };
            // A naked or colourless look excludes nothing, so firsts keeps all ten colours;
            // otherwise its nearest palette name is dropped, leaving nine. Example: a current
            // colour of (0.9, 0.1, 0.1) is nearest RED, so RED cannot come up as the new primary.
            var was = current.HasColor && !current.Naked ? NameOf(current.Color) : null;
            var firsts = Palette.Where(p => p.Name != was).ToArray();
            var primary = firsts[Rng.Next(firsts.Length)];
            // Palette names are unique and primary is one of them, so seconds always holds nine
            // entries.
            var seconds = Palette.Where(p => p.Name != primary.Name).ToArray();
            return new Roll
            {
                Primary = primary,
                Secondary = seconds[Rng.Next(seconds.Length)],
                Pattern = ClassicPatterns[Rng.Next(ClassicPatterns.Length)],
            };
        }

        // Every player, local, remote or in the menu, gets a renderer.
        [HarmonyPatch(typeof(Player), "Awake")]
        private static class PlayerAwakePatch
        {
            private static void Postfix(Player __instance) => __instance.gameObject.AddComponent<ShameRenderer>();
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerSpawnedPatch
        {
            private static void Postfix(Player __instance)
            {
                // The example host sets m_localPlayer before calling OnSpawned, which this check
                // relies on; any other Player returns here without loading or announcing.
                if (__instance != Player.m_localPlayer) return;
                ShameState.LoadFor(__instance);
                if (!ShameState.PendingAnnouncement) return;
                // Cleared before the message shows, so a later spawn does not announce the same
                // death again.
                ShameState.PendingAnnouncement = false;
                var c = ShameState.Current;
                ShameAnnouncer.Center($"Death #{c.TotalDeaths}: you now wear {c.DisplayName} {c.Noun}!");
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class PlayerDeathPatch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // As a prefix this runs before the game's own OnDeath body; the death is
                // registered first so the log below reads the new TotalDeaths.
                var roll = ShameState.RegisterDeath(__instance);
                Log.LogInfo(roll.Naked
                    ? $"Death #{ShameState.Current.TotalDeaths}: rolled naked"
                    : $"Death #{ShameState.Current.TotalDeaths}: rolled {roll.Primary.Name} & {roll.Secondary.Name} {roll.Pattern}");
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
        private static class CharacterPreviewPatch
        {
            private static void Postfix(FejdStartup __instance, PlayerProfile profile)
            {
                // Unity's == also treats a destroyed instance as null, so a torn-down preview is
                // skipped.
                var preview = __instance.m_playerInstance != null ? __instance.m_playerInstance.GetComponent<ShameRenderer>() : null;
                // The preview shows the look stored for the profile's player ID, read from file,
                // not the live ShameState.Current.
                if (preview != null) preview.SetPreview(ShameState.ReadFromFile(profile.GetPlayerID()));
            }
        }
    }
}
