// Stand-in for the game's own assembly, which cannot be had here: the classes, fields and methods
// that the plugin reads and patches, each doing its work plainly, and World, through which the host
// loads a world, builds signs and lets the local player leave and come back. The patched methods
// are never inlined, so that a patch takes on every call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
    private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
    public long m_owner;

    public float GetFloat(string name, float defaultValue) => _floats.TryGetValue(name, out var v) ? v : defaultValue;
    public string GetString(string name, string defaultValue) => _strings.TryGetValue(name, out var v) ? v : defaultValue;
    public void Set(string name, float value) => _floats[name] = value;
    public void Set(string name, string value) => _strings[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();
    public bool IsValid() => this != null;
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() => m_zdo.m_owner = ZNet.instance.m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>This client's id.</summary>
    public long m_uid = 1;
}

public class Piece : MonoBehaviour
{
    internal long m_creator;
    public long GetCreator() => m_creator;
}

public class Sign : MonoBehaviour
{
    internal string m_text = "";

    // The game sets the sign up here; the plugin's patch registers it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "\"" + m_text + "\"\n[E] Write";

    public string GetText() => m_text;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    internal long m_playerID;
    private GameObject m_hovering;
    private bool m_placeMode;

    public long GetPlayerID() => m_playerID;
    public bool InPlaceMode() => m_placeMode;
    /// <summary>Host: the player looks at this object, or at nothing.</summary>
    public void SetHovering(GameObject target) => m_hovering = target;
    /// <summary>Host: the player takes the hammer out (true) or puts it away.</summary>
    public void SetPlaceMode(bool on) => m_placeMode = on;
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    private AudioSource m_musicSource;

    private void Awake()
    {
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.loop = true;
        m_musicSource.Play();
    }

    // The game sets its music's volume every frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => m_musicSource.volume = 1f;

    /// <summary>Host: the volume of the game's music.</summary>
    public float MusicVolume => m_musicSource.volume;
}

public class CraftingStation : MonoBehaviour
{
    public GameObject m_areaMarker;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius;
    public int m_nrOfSegments;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        var marker = new GameObject("AreaMarker");
        marker.AddComponent<CircleProjector>();
        marker.AddComponent<Renderer>().sharedMaterial = new Material();
        var workbench = new GameObject("piece_workbench");
        workbench.AddComponent<CraftingStation>().m_areaMarker = marker;
        m_namedPrefabs[workbench.name] = workbench;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out var prefab) ? prefab : null;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private string m_randomEvent;

    /// <summary>Starts the named event, which runs until the game ends it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEventByName(string name, Vector3 pos) => m_randomEvent = name;

    /// <summary>Host: the running event's name, or null.</summary>
    public string CurrentEvent => m_randomEvent;
    /// <summary>Host: the game ends the running event.</summary>
    public void ResetRandomEvent() => m_randomEvent = null;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_sleeping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SleepStart() => m_sleeping = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SleepStop() => m_sleeping = false;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    /// <summary>Every biome-found message shown, oldest first.</summary>
    public readonly List<string> m_biomeMessages = new List<string>();

    public void ShowBiomeFoundMsg(string text, bool playStinger) => m_biomeMessages.Add(text);
}

/// <summary>Host: the world, its signs and the local player's coming and going.</summary>
public static class World
{
    /// <summary>Loads the world's singletons and a local player with this id at the origin.</summary>
    public static void Load(long playerId)
    {
        var main = new GameObject("_GameMain");
        ZNet.instance = main.AddComponent<ZNet>();
        ZNetScene.instance = main.AddComponent<ZNetScene>();
        MusicMan.instance = main.AddComponent<MusicMan>();
        RandEventSystem.instance = main.AddComponent<RandEventSystem>();
        Game.instance = main.AddComponent<Game>();
        MessageHud.instance = main.AddComponent<MessageHud>();
        Login(playerId);
    }

    public static void Login(long playerId)
    {
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.m_playerID = playerId;
    }

    public static void Logout()
    {
        Object.Destroy(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = null;
    }

    /// <summary>The player with the creator id builds a sign with this text.</summary>
    public static Sign BuildSign(Vector3 position, string text, long creator)
    {
        var go = new GameObject("sign");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_creator = creator;
        var sign = go.AddComponent<Sign>();
        sign.m_text = text;
        return sign;
    }
}
