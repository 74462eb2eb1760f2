using System.IO;
using LoinclothOfShame;
using UnityEngine;
using Xunit;

/// <summary>One test for each thing the plugin does, through the plugin as the example loads and drives it.</summary>
public class PluginTests
{
    /// <summary>
    /// Red primary, blue secondary, pattern 0 and three deaths, with no style field. It is the
    /// starting look for most tests.
    /// </summary>
    private const string Red = "v3|FF0000|0000FF|0|3";

    [Fact]
    public void Load_reads_the_cfg_and_patches_the_game()
    {
        // NewProfile also makes the loading step run, which the cfg values and the renderer check
        // below depend on.
        World.NewProfile();
        Assert.Equal(100, LoinclothOfShamePlugin.Brightness.Value);
        Assert.Equal(25, LoinclothOfShamePlugin.ClothDetail.Value);
        Assert.NotNull(Host.MakePlayer("Someone", null, false).GetComponent<ShameRenderer>());
    }

    [Fact]
    public void Spawn_takes_the_look_from_player_data_then_the_file_then_the_legacy_file_and_saves_and_publishes_it()
    {
        // Both sources are set up on a fresh profile, with two deaths in the file and five in
        // player data, so the asserted count of five shows which source wins.
        var id = World.NewProfile();
        World.Save(id, "v3|00FF00|FFFFFF|0|2");
        var go = Host.MakePlayer("Player", new ZDO(), true);
        go.GetComponent<Player>().m_customData[ShameState.CustomDataKey] = "v3|FF0000|FFFFFF|0|5";
        Player.m_localPlayer = go.GetComponent<Player>();
        Player.m_localPlayer.OnSpawned();
        Assert.Equal(5, ShameState.Current.TotalDeaths);
        // The save writes a sixth field, 0, that the input text lacked, so this checks the
        // reserialized record rather than the input text.
        Assert.Equal("v3|FF0000|FFFFFF|0|5|0", File.ReadAllText(World.SavePath(id)));
        Assert.True(ShameSync.TryRead(go.GetComponent<ZNetView>(), new ShameRecord()));

        // With no player data, the file's look is used.
        World.Spawn("v3|00FF00|FFFFFF|0|2");
        Assert.Equal(2, ShameState.Current.TotalDeaths);

        // The legacy file lives beside the plugin assembly and holds three 0 to 1 components. 0.5,
        // 0.25 and 1 scale by 255 to 127.5, 63.75 and 255, which the expected text shows as 80, 40
        // and FF, with one death.
        id = World.NewProfile();
        File.WriteAllText(World.LegacyPath(id), "0.5,0.25,1");
        try
        {
            var me = Host.Spawn(new ZDO());
            Assert.Equal("v3|8040FF|FFFFFF|0|1|0", me.GetComponent<Player>().m_customData[ShameState.CustomDataKey]);
        }
        finally { File.Delete(World.LegacyPath(id)); }

        // A naked look is saved back exactly as read, with no sixth field.
        World.Spawn("v3|NAKED|-|0|4");
        Assert.Equal("v3|NAKED|-|0|4", File.ReadAllText(World.SavePath(ShameState.CurrentProfileId)));

        // With nothing saved, the legs texture must be left as the host's own, not a tinted copy.
        var bare = World.Spawn();
        Host.Frame(bare);
        Assert.False(ShameState.Current.HasColor);
        Assert.Same(Host.Legs, Host.BodyTexture(bare, "_LegsTex"));
    }

    [Fact]
    public void Death_keeps_the_dying_look_rolls_counts_saves_publishes_and_announces_after_respawn()
    {
        var me = World.Spawn(Red);
        var view = me.GetComponent<ZNetView>();
        // The look is still red after death, and the count goes from three to four.
        me.GetComponent<Player>().OnDeath();
        Host.Frame(me);

        Assert.Equal(255, World.Pixel(Host.BodyTexture(me, "_LegsTex")).r);
        var published = new ShameRecord();
        Assert.True(ShameSync.TryRead(view, published));
        Assert.Equal("FF0000", ColorUtility.ToHtmlStringRGB(published.Color));
        Assert.Equal(4, ShameState.Current.TotalDeaths);
        Assert.Equal(ShameState.Current.Serialize(), File.ReadAllText(World.SavePath(ShameState.CurrentProfileId)));

        // The message about the new look waits until the next spawn. The second spawn prints
        // nothing, so the announcement is shown once.
        Object.Destroy(me);
        var said = World.Output(() => Host.Spawn(new ZDO()));
        var now = ShameState.Current;
        Assert.Contains($"[Center] Death #4: you now wear {now.DisplayName} {now.Noun}!", said);
        Assert.Empty(World.Output(() => Host.Spawn(new ZDO())));
    }

    [Fact]
    public void Body_in_rags_is_retinted_and_armour_or_destroying_the_player_puts_the_texture_back()
    {
        var me = World.Spawn(Red);
        var vis = me.GetComponent<VisEquipment>();
        Host.Frame(me);
        // The legs texture is a tinted copy mapped back to Host.Legs, while the chest keeps the
        // host texture itself for the Classic style.
        var mat = vis.m_bodyModel.sharedMaterial;
        Assert.Same(Host.Legs, TextureTinter.SourceOf(mat.GetTexture("_LegsTex")));
        Assert.Equal(new Color32(255, 0, 0, 0), World.Pixel(mat.GetTexture("_LegsTex")));
        Assert.Same(Host.Chest, mat.GetTexture("_ChestTex"));

        // An underwear texture put on the chest slot by hand also gets replaced by a tinted copy
        // of itself.
        var underwear = Host.Fill("PlayerCharacter_FemaleUnderwear_d", new Color32(200, 200, 200, 255));
        mat.SetTexture("_ChestTex", underwear);
        Host.Frame(me);
        Assert.Same(underwear, TextureTinter.SourceOf(mat.GetTexture("_ChestTex")));
        Assert.NotSame(underwear, mat.GetTexture("_ChestTex"));

        // Armour in the legs slot puts both host textures back. Switching to rags tints them
        // again.
        vis.m_legItem = "ArmorBronzeLegs";
        Host.Frame(me);
        Assert.Same(Host.Legs, mat.GetTexture("_LegsTex"));
        Assert.Same(underwear, mat.GetTexture("_ChestTex"));

        vis.m_legItem = "ArmorRagsLegs";
        Host.Frame(me);
        Assert.NotSame(Host.Legs, mat.GetTexture("_LegsTex"));
        // Destroying the player puts the material's original texture back even though no frame
        // runs after it.
        Object.Destroy(me);
        Assert.Same(Host.Legs, mat.GetTexture("_LegsTex"));
    }

    [Fact]
    public void Leg_item_is_tinted_whole_hidden_when_naked_and_back_when_the_look_goes()
    {
        var me = World.Spawn(Red);
        var leg = Host.LegItem(me);
        Host.Frame(me);
        var tex = leg.sharedMaterial.GetTexture("_MainTex");
        Assert.True(leg.enabled);
        Assert.Same(Host.Loincloth, TextureTinter.SourceOf(tex));
        Assert.Equal(new Color32(255, 0, 0, 255), World.Pixel(tex));

        // Setting Naked hides the leg item on the next frame.
        ShameState.Current.Naked = true;
        Host.Frame(me);
        Assert.False(leg.enabled);

        // Reset puts the leg item back and restores its untinted texture.
        LoinclothOfShamePlugin.Reset.Value = true;
        Host.Frame(me);
        Assert.True(leg.enabled);
        Assert.Same(Host.Loincloth, leg.sharedMaterial.GetTexture("_MainTex"));
    }

    [Fact]
    public void Skirt_puff_inflates_the_worn_leg_item_and_zero_puts_the_mesh_back()
    {
        var me = World.Spawn(Red);
        var leg = Host.LegItem(me);
        var original = leg.sharedMesh;
        // The finally block sets the puff back to 0 before the last frame, so the original mesh
        // must come back.
        LoinclothOfShamePlugin.SkirtPuff.Value = 5;
        try
        {
            Host.Frame(me);
            Assert.NotSame(original, leg.sharedMesh);
            // 5 mm on a mesh drawn at a hundredth of its size is half a mesh unit along the normal.
            Assert.Equal(10.5f, leg.sharedMesh.vertices[0].z, 3);
        }
        finally { LoinclothOfShamePlugin.SkirtPuff.Value = 0; }
        Host.Frame(me);
        Assert.Same(original, leg.sharedMesh);
    }

    [Fact]
    public void Another_player_is_drawn_in_the_published_look_as_a_classic_tint()
    {
        var me = World.Spawn(Red);
        // Briefs is saved and published locally, but the other player reads it through the shared
        // ZDO as Classic. So the legs pixel has alpha 0 and the leg item stays visible.
        ShameState.Current.Style = UndieStyle.Briefs;
        ShameState.Persist(me.GetComponent<Player>());
        var other = Host.MakePlayer("Other", me.GetComponent<ZNetView>().GetZDO(), false);
        Host.Frame(other);
        Assert.Equal(new Color32(255, 0, 0, 0), World.Pixel(Host.BodyTexture(other, "_LegsTex")));
        Assert.True(Host.LegItem(other).enabled);
    }

    [Fact]
    public void Reset_washes_the_look_keeping_the_count_and_waits_for_a_spawn_when_no_player_is_loaded()
    {
        var me = World.Spawn(Red);
        Host.Frame(me);
        // Setting Reset is enough. The plugin washes the look at once, prints the message and sets
        // the flag back to false.
        var said = World.Output(() => LoinclothOfShamePlugin.Reset.Value = true);
        Assert.Contains("[Center] Your loincloth has been washed", said);
        Assert.False(LoinclothOfShamePlugin.Reset.Value);
        Assert.False(ShameState.Current.HasColor);
        Assert.Equal(3, ShameState.Current.TotalDeaths);
        Host.Frame(me);
        Assert.Same(Host.Legs, Host.BodyTexture(me, "_LegsTex"));

        // With no player loaded, the reset prints nothing. It is applied at the next spawn, whose
        // save keeps the three deaths and drops the colours.
        Object.Destroy(me);
        Assert.Empty(World.Output(() => LoinclothOfShamePlugin.Reset.Value = true));
        said = World.Output(() => World.Spawn(Red));
        Assert.Contains("washed", said);
        Assert.Equal("v3|-|-|0|3", File.ReadAllText(World.SavePath(ShameState.CurrentProfileId)));
    }

    [Fact]
    public void Changing_a_look_setting_rebuilds_the_tints()
    {
        var me = World.Spawn(Red);
        Host.Frame(me);
        var before = Host.BodyTexture(me, "_LegsTex");
        // Changing Brightness destroys the cached tints, so the old texture compares equal to
        // null. Half of 255 gives 127 in red on the next frame.
        LoinclothOfShamePlugin.Brightness.Value = 50;
        try
        {
            Assert.True(before == null);
            Host.Frame(me);
            Assert.Equal(127, World.Pixel(Host.BodyTexture(me, "_LegsTex")).r);
        }
        finally { LoinclothOfShamePlugin.Brightness.Value = 100; }
    }

    [Fact]
    public void Menu_preview_shows_the_chosen_characters_saved_look()
    {
        var id = World.NewProfile();
        World.Save(id, "v3|0000FF|FFFFFF|0|2");
        // The preview object has no ZNetView data or local player. Its look comes only from the
        // profile passed to SetupCharacterPreview.
        var menu = new FejdStartup { m_playerInstance = Host.MakePlayer("Preview", null, false) };
        menu.SetupCharacterPreview(new PlayerProfile(id));
        Host.Frame(menu.m_playerInstance);
        Assert.Equal(new Color32(0, 0, 255, 0), World.Pixel(Host.BodyTexture(menu.m_playerInstance, "_LegsTex")));
    }

    [Fact]
    public void Dev_cycler_steps_through_the_motif_and_into_a_style_cut_by_the_style_mask()
    {
        var me = World.Spawn();
        // A 1 second cycle steps the look on each frame. The loop gives up after 30 frames if
        // Briefs is never reached.
        LoinclothOfShamePlugin.DevCycleSeconds.Value = 1f;
        bool motif = false;
        try
        {
            for (int i = 0; i < 30 && ShameState.Current.Style != UndieStyle.Briefs; i++)
            {
                Host.Frame(me);
                motif |= ShameState.Current.Pattern == ShamePattern.Skulls;
            }
        }
        finally { LoinclothOfShamePlugin.DevCycleSeconds.Value = 0f; }
        Assert.True(motif);
        Assert.Equal(UndieStyle.Briefs, ShameState.Current.Style);
        // Briefs hides the leg item, draws the legs pixel opaque, and tints a copy of the chest
        // texture.
        Assert.False(Host.LegItem(me).enabled);
        Assert.Equal(255, World.Pixel(Host.BodyTexture(me, "_LegsTex")).a);
        Assert.Same(Host.Chest, TextureTinter.SourceOf(Host.BodyTexture(me, "_ChestTex")));
        Assert.NotSame(Host.Chest, Host.BodyTexture(me, "_ChestTex"));
    }
}
