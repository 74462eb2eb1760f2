using System.Collections.Generic;

namespace LoinclothOfShame
{
    /// <summary>
    /// Authored motif art: 16 rows of 16 characters, top row first. '#' is the second colour, 'o'
    /// dark, '+' light, and anything else the base.
    /// </summary>
    internal static class Motifs
    {
        public static readonly Dictionary<ShamePattern, string[]> Art = new Dictionary<ShamePattern, string[]>
        {
            [ShamePattern.Skulls] = new[]
            {
                "................",
                ".....######.....",
                "...##########...",
                "..############..",
                "..############..",
                "..##ooo##ooo##..",
                "..#oooo##oooo#..",
                "..##oo####oo##..",
                "..#####oo#####..",
                "...####oo####...",
                "....########....",
                "....#+#+#+#+....",
                "....+#+#+#+#....",
                ".....######.....",
                "................",
                "................",
            },
        };
    }
}
