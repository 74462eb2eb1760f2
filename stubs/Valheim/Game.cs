// Stand-in for the game's own types (Player, VisEquipment, ZNetView, ZDO, Game, PlayerProfile,
// MessageHud, FejdStartup), in the global namespace as in the game: only the members this project,
// its example and its tests call. The host sets the fields and calls the methods the game would.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    // Kept out of line so that the plugin's patches always run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() { }
}

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public string m_legItem = "";
    public string m_chestItem = "";
    public int m_modelIndex;
    public List<GameObject> m_legItemInstances = new List<GameObject>();
}

// A remote player's view may share the owner's ZDO: that stands in for the network.
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool m_owner;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_owner;
}

public class ZDO
{
    private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();

    public void Set(int hash, int value, bool okForNotOwner) => _ints[hash] = value;
    public int GetInt(int hash, int defaultValue) => _ints.TryGetValue(hash, out var v) ? v : defaultValue;
}

public class PlayerProfile
{
    private readonly long _id;

    public PlayerProfile(long id) { _id = id; }

    public long GetPlayerID() => _id;
}

public class Game
{
    public static Game instance;

    public PlayerProfile m_playerProfile;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class MessageHud
{
    public enum MessageType { Center = 2 }

    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[{type}] {text}");
}

public class FejdStartup
{
    // The preview character the host has built for the chosen profile.
    public GameObject m_playerInstance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupCharacterPreview(PlayerProfile profile) { }
}
