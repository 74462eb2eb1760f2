/*
 * Checks the plugin's rules one at a time by calling its static members directly: record text in
 * each version, the legacy file, which load source wins, rolling, ZDO sync, armour and sex
 * detection, tint pixels and the composite cache. Look builds a fixed red and blue record with two
 * deaths, whose style, pattern and naked flag each test picks. The tests that need a player or a
 * save get a fresh profile from World or Host, so state from earlier tests does not change their
 * results.
 */
using System.IO;
using LoinclothOfShame;
using UnityEngine;
using Xunit;

/// <summary>The rules the plugin's behaviour rests on.</summary>
public class RuleTests
{
    /// <summary>
    /// The colours are fixed so that serialized text and tinted pixels can be predicted exactly.
    /// </summary>
    private static ShameRecord Look(UndieStyle style = UndieStyle.Classic, ShamePattern pattern = ShamePattern.Solid, bool naked = false) =>
        new ShameRecord { HasColor = true, Color = new Color(1, 0, 0), Color2 = new Color(0, 0, 1), Style = style, Pattern = pattern, Naked = naked, TotalDeaths = 2 };

    [Fact]
    public void Record_text_is_written_per_look()
    {
        // Field order is primary, secondary, pattern, deaths, style: Hearts is 5, two deaths,
        // Thong is 4. Here the style field is written only for a coloured look that is not naked.
        Assert.Equal("v3|FF0000|0000FF|5|2|4", Look(UndieStyle.Thong, ShamePattern.Hearts).Serialize());
        Assert.Equal("v3|NAKED|-|0|2", Look(naked: true).Serialize());
        Assert.Equal("v3|-|-|0|0", new ShameRecord().Serialize());
    }

    /// <summary>
    /// Each row gives text, expected colour flag, secondary, pattern, deaths, and optionally style
    /// and naked. The rows cover a v2 record whose bad secondary reads as white, a pattern of 6
    /// read as Solid, and a death count of "lots" read as 0.
    /// </summary>
    [Theory]
    [InlineData("v3|FF0000|00FF00|2|7|3", true, "00FF00", ShamePattern.Checkers, 7, UndieStyle.Bikini)]
    [InlineData("v3|-|-|0|3", false, "FFFFFF", ShamePattern.Solid, 3)]
    [InlineData("v3|NAKED|-|0|4", true, "FFFFFF", ShamePattern.Solid, 4, UndieStyle.Classic, true)]
    [InlineData("v2|FF0000|x|5", true, "FFFFFF", ShamePattern.Solid, 5)]
    [InlineData("v3|FF0000|00FF00|6|1", true, "00FF00", ShamePattern.Solid, 1)]
    [InlineData("v3|FF0000|00FF00|1|lots", true, "00FF00", ShamePattern.Stripes, 0)]
    public void Record_text_is_read_per_version(string text, bool hasColor, string second, ShamePattern pattern, int deaths,
        UndieStyle style = UndieStyle.Classic, bool naked = false)
    {
        var r = ShameRecord.Deserialize(text);
        Assert.Equal(hasColor, r.HasColor);
        if (hasColor && !naked) Assert.Equal("FF0000", ColorUtility.ToHtmlStringRGB(r.Color));
        Assert.Equal(second, ColorUtility.ToHtmlStringRGB(r.Color2));
        Assert.Equal(pattern, r.Pattern);
        Assert.Equal(deaths, r.TotalDeaths);
        Assert.Equal(style, r.Style);
        Assert.Equal(naked, r.Naked);
    }

    [Fact]
    public void Record_text_of_unknown_version_or_empty_reads_as_nothing()
    {
        // Only v2 and v3 text is read. A v4 record or an empty string gives null rather than a
        // default record.
        Assert.Null(ShameRecord.Deserialize("v4|FF0000|00FF00|1|1"));
        Assert.Null(ShameRecord.Deserialize(""));
    }

    [Fact]
    public void Legacy_file_reads_in_both_decimal_forms_and_loses_to_the_current_file()
    {
        var id = World.NewProfile();
        try
        {
            // The second form uses commas as decimal separators, so its six parts pair up into
            // 0.5, 0.25 and 1.0.
            foreach (var text in new[] { "0.5,0.25,1", "0,5,0,25,1,0" })
            {
                File.WriteAllText(World.LegacyPath(id), text);
                Assert.Equal("v3|8040FF|FFFFFF|0|1|0", ShameState.ReadFromFile(id).Serialize());
            }
            // Legacy text that does not parse gives null, not a zero record.
            File.WriteAllText(World.LegacyPath(id), "half,a,quarter,one");
            Assert.Null(ShameState.ReadFromFile(id));
            // Once a current save exists, it is used instead of the legacy file.
            World.Save(id, "v3|00FF00|FFFFFF|0|9");
            Assert.Equal(9, ShameState.ReadFromFile(id).TotalDeaths);
        }
        finally { File.Delete(World.LegacyPath(id)); }
    }

    [Fact]
    public void Respawn_on_the_same_profile_takes_player_data_only_with_more_deaths()
    {
        World.Spawn("v3|FF0000|FFFFFF|0|5");
        // The profile already has five deaths loaded. Player data with three is ignored, while
        // player data with seven replaces it.
        foreach (var (text, deaths) in new[] { ("v3|00FF00|FFFFFF|0|3", 5), ("v3|00FF00|FFFFFF|0|7", 7) })
        {
            var go = Host.MakePlayer("Player", new ZDO(), true);
            go.GetComponent<Player>().m_customData[ShameState.CustomDataKey] = text;
            ShameState.LoadFor(go.GetComponent<Player>());
            Assert.Equal(deaths, ShameState.Current.TotalDeaths);
        }
    }

    [Fact]
    public void Roll_never_repeats_the_current_colour_picks_two_colours_and_a_classic_pattern()
    {
        int naked = 0;
        // The rolls are random, so the loop tries 1000 of them. Naked rolls are skipped for the
        // colour checks, and they must occur between 1 and 150 times.
        for (int i = 0; i < 1000; i++)
        {
            var roll = LoinclothOfShamePlugin.RollShame(Look());
            if (roll.Naked) { naked++; continue; }
            Assert.NotEqual("RED", roll.Primary.Name);
            Assert.NotEqual(roll.Primary.Name, roll.Secondary.Name);
            Assert.True(LoinclothOfShamePlugin.IsClassic((int)roll.Pattern));
        }
        Assert.InRange(naked, 1, 150);
        Assert.False(LoinclothOfShamePlugin.IsClassic((int)ShamePattern.Skulls));
    }

    [Fact]
    public void Sync_is_written_by_the_owner_only_and_read_as_a_plain_classic_look()
    {
        var zdo = new ZDO();
        var owner = Host.MakePlayer("Owner", zdo, true).GetComponent<Player>();
        var view = owner.GetComponent<ZNetView>();
        var read = new ShameRecord();

        // An empty record is not published, and a record published from a non-owner view sharing
        // the same ZDO is not published either.
        ShameSync.Publish(owner, new ShameRecord());
        Assert.False(ShameSync.TryRead(view, read));
        ShameSync.Publish(Host.MakePlayer("Remote", zdo, false).GetComponent<Player>(), Look());
        Assert.False(ShameSync.TryRead(view, read));

        // The published data keeps only the colours. Naked, style and pattern are read back as a
        // plain classic look.
        ShameSync.Publish(owner, Look(UndieStyle.Briefs, ShamePattern.Skulls, naked: true));
        Assert.True(ShameSync.TryRead(view, read));
        Assert.False(read.Naked);
        Assert.Equal(UndieStyle.Classic, read.Style);
        Assert.Equal(ShamePattern.Solid, read.Pattern);
        // Each channel times 255 is rounded, so 0.5 becomes 128, which is 0x80. Unpacking gives
        // 128/255.
        Assert.Equal(0xFF8000, ShameSync.PackColor(new Color(1, 0.5f, 0)));
        Assert.Equal(128 / 255f, ShameSync.UnpackColor(0xFF8000).g);
    }

    [Fact]
    public void Armour_in_either_slot_drops_the_look_and_the_body_model_picks_the_sex()
    {
        var me = World.Spawn("v3|FF0000|0000FF|0|1");
        var vis = me.GetComponent<VisEquipment>();
        // Any armour piece in the chest slot restores the legs texture, just as leg armour does.
        vis.m_chestItem = "ArmorLeatherChest";
        Host.Frame(me);
        Assert.Same(Host.Legs, Host.BodyTexture(me, "_LegsTex"));
        vis.m_chestItem = "ArmorRagsChest";

        // Sex is judged from the mesh name first, then from the model index: "FemaleBody" or index
        // 1 picks the female texture, and anything else picks the male one.
        foreach (var (mesh, index, sex) in new[] { ("FemaleBody", 0, "_f"), ("Model", 1, "_f"), ("Model", 0, "_m") })
        {
            vis.m_bodyModel.sharedMesh = new Mesh { name = mesh };
            vis.m_modelIndex = index;
            Host.Frame(me);
            Assert.EndsWith(sex, Host.BodyTexture(me, "_LegsTex").name);
        }
    }

    [Fact]
    public void Tint_maths_on_known_pixels()
    {
        var source = Host.Legs;
        // Samples the first pixel of a tint of Host.Legs, with the other arguments held the same
        // for every case.
        Color32 At(ShameRecord look) => World.Pixel(TextureTinter.GetTinted(source, false, look, false, true, new Vector4(1, 1, 0, 0)));

        // No style mask: the look's colour at full cloth, opaque; stripes start in the second colour.
        Assert.Equal(new Color32(255, 0, 0, 255), At(Look(UndieStyle.None)));
        Assert.Equal(new Color32(0, 0, 255, 255), At(Look(UndieStyle.None, ShamePattern.Stripes)));
        // Naked: the cloth fades out.
        Assert.Equal(new Color32(120, 100, 80, 0), At(Look(naked: true)));
        // Under the loincloth the cloth is cut away; a style's own channel is drawn opaque.
        Assert.Equal(new Color32(255, 0, 0, 0), At(Look()));
        // Classic cuts the cloth to alpha 0, while Boxers is drawn opaque in the same red.
        Assert.Equal(new Color32(255, 0, 0, 255), At(Look(UndieStyle.Boxers)));
    }

    [Fact]
    public void Composites_are_cached_mapped_back_and_cleared_or_swept()
    {
        var source = Host.Legs;
        Texture2D Tint() => TextureTinter.GetTinted(source, false, Look(), false, true, new Vector4(1, 1, 0, 0));

        // The same source and look return the cached composite, and SourceOf maps it back to its
        // source. A texture that is not a composite maps to itself.
        var first = Tint();
        Assert.Same(first, Tint());
        Assert.Same(source, TextureTinter.SourceOf(first));
        Assert.Same(source, TextureTinter.SourceOf(source));

        // ClearAll destroys the cache, so Unity's null comparison on the old texture becomes true
        // and the next call builds a new one.
        TextureTinter.ClearAll();
        Assert.True(first == null);
        var second = Tint();
        Assert.NotSame(first, second);

        // Moving the clock forward 31 seconds makes Sweep destroy the unused composite. Once
        // destroyed, it no longer maps back to a source.
        Time.realtimeSinceStartup += 31f;
        TextureTinter.Sweep();
        Assert.True(second == null);
        Assert.Same(second, TextureTinter.SourceOf(second));
    }
}
