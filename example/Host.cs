using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

/// <summary>
/// The host's part, as BepInEx and the game would play it: load the plugin, build the game's
/// objects for a character in starting rags, and run frames.
/// </summary>
public static class Host
{
    private static GameObject _manager;

    // The game's own textures, shared by every character as assets are.
    public static readonly Texture2D Legs = Fill("StartingRagsLegs_d", new Color32(120, 100, 80, 255));
    public static readonly Texture2D Chest = Fill("StartingRagsChest_d", new Color32(110, 90, 70, 255));
    public static readonly Texture2D Loincloth = Fill("RagsLegs_d", new Color32(140, 120, 90, 255));

    public static Texture2D Fill(string name, Color32 colour)
    {
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
        tex.SetPixels32(Enumerable.Repeat(colour, 64 * 64).ToArray());
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// As BepInEx does: every BaseUnityPlugin with a BepInPlugin attribute in the plugin assembly
    /// goes on the manager object, which runs its Awake. Once per process.
    /// </summary>
    public static void LoadPlugins()
    {
        if (_manager != null) return;
        _manager = new GameObject("BepInEx_Manager");
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "LoinclothOfShame.dll"));
        foreach (var type in assembly.GetTypes())
            if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
            {
                Console.WriteLine($"[Info   :   BepInEx] Loading [{type.GetCustomAttribute<BepInPlugin>().Name}]");
                _manager.AddComponent(type);
            }
    }

    /// <summary>The game's session: the chosen character's profile and the message HUD.</summary>
    public static void StartGame(long profileId)
    {
        Game.instance = new Game { m_playerProfile = new PlayerProfile(profileId) };
        MessageHud.instance = new MessageHud();
    }

    /// <summary>
    /// A character in starting rags: the body renderer with _LegsTex and _ChestTex, the rags leg
    /// item with a readable mesh, and a network view on the given ZDO.
    /// </summary>
    public static GameObject MakePlayer(string name, ZDO zdo, bool owner)
    {
        var go = new GameObject(name);
        var view = go.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        view.m_owner = owner;

        var body = go.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = new Mesh { name = "MaleBody" };
        body.sharedMaterial = new Material("_MainTex", "_LegsTex", "_ChestTex") { name = "PlayerMaterial" };
        body.sharedMaterial.SetTexture("_LegsTex", Legs);
        body.sharedMaterial.SetTexture("_ChestTex", Chest);

        var vis = go.AddComponent<VisEquipment>();
        vis.m_bodyModel = body;
        vis.m_legItem = "ArmorRagsLegs";
        vis.m_chestItem = "ArmorRagsChest";
        vis.m_legItemInstances.Add(MakeLegItem());

        go.AddComponent<Player>();
        return go;
    }

    private static GameObject MakeLegItem()
    {
        var go = new GameObject("ArmorRagsLegs");
        var mesh = new Mesh { name = "RagsLegs" };
        mesh.vertices = new[] { new Vector3(-40, 0, 10), new Vector3(40, 0, 10), new Vector3(-40, -50, 10), new Vector3(40, -50, 10) };
        mesh.normals = Enumerable.Repeat(new Vector3(0, 0, 1), 4).ToArray();
        mesh.RecalculateBounds();
        var renderer = go.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        // The item hangs under a bone scaled to a hundredth.
        renderer.bounds = new Bounds(mesh.bounds.center * 0.01f, mesh.bounds.size * 0.01f);
        renderer.sharedMaterial = new Material("_MainTex") { name = "RagsMaterial" };
        renderer.sharedMaterial.SetTexture("_MainTex", Loincloth);
        return go;
    }

    /// <summary>The local player comes into the world.</summary>
    public static GameObject Spawn(ZDO zdo)
    {
        var go = MakePlayer("Player", zdo, true);
        Player.m_localPlayer = go.GetComponent<Player>();
        Player.m_localPlayer.OnSpawned();
        return go;
    }

    /// <summary>One frame, a second long.</summary>
    public static void Frame(params GameObject[] objects)
    {
        Time.realtimeSinceStartup += 1f;
        foreach (var go in objects) go.SendMessage("LateUpdate");
    }

    public static Texture BodyTexture(GameObject player, string property) =>
        player.GetComponent<VisEquipment>().m_bodyModel.sharedMaterial.GetTexture(property);

    public static SkinnedMeshRenderer LegItem(GameObject player) =>
        player.GetComponent<VisEquipment>().m_legItemInstances[0].GetComponent<SkinnedMeshRenderer>();

    /// <summary>What the character now wears, as the screen would show it.</summary>
    public static string Wears(GameObject player)
    {
        var leg = LegItem(player);
        var item = leg.enabled ? $"{leg.sharedMaterial.GetTexture("_MainTex").name} on mesh {leg.sharedMesh.name}" : "hidden";
        return $"{player.name} wears: legs {BodyTexture(player, "_LegsTex").name}, chest {BodyTexture(player, "_ChestTex").name}, leg item {item}";
    }
}
