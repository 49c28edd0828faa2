// Stand-in for the game, Valheim (global namespace): only the types and members that SpiritAnimism
// and the example host call, each doing that plainly in one process with one local peer.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates Valheim's networking, character and taming types inside one process, with one local
/// peer whose id is the value passed to the ZNet constructor. Build ZNet before any ZNetView wakes,
/// since each view's ZDO takes its id and owner from ZNet.GetUID(); with no ZNet that id is 0 and
/// HasOwner() is false. Characters join one static list on Awake and leave it on destroy, and
/// ZNet.GetPlayerList, Tameable.RPC_UnSummon and SpawnAbility.Setup all read that list. No RPC
/// crosses a network: a view's RPC and a routed RPC to everybody or this peer run their handler at
/// once, here.
/// </summary>
public static class StringExtensionMethods
{
    // The same number for the same text on every run.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = (hash * 33) ^ c;
            return hash;
        }
    }
}

public readonly record struct ZDOID(long UserID, uint ID);

// Values by the hash of their name; a name is hashed the same way everywhere.
public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    readonly Dictionary<int, object> values = [];

    T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out object? value) && value is T typed ? typed : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(string name, string value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_maxInstances = "MaxInstances".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
}

public class ZNet
{
    public static ZNet? instance;
    static long s_uid;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public ZNet(long uid)
    {
        s_uid = uid;
        instance = this;
    }

    public static long GetUID() => s_uid;

    // This player and every joined one.
    public List<PlayerInfo> GetPlayerList() => Character.GetAllCharacters().OfType<Player>()
        .Select(p => new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = new ZDOID(p.m_peerID, 1) }).ToList();
}

public class ZNetScene
{
    public static ZNetScene? instance;
    readonly Dictionary<string, GameObject> prefabs;

    public ZNetScene(IEnumerable<GameObject> prefabs)
    {
        this.prefabs = prefabs.ToDictionary(prefab => prefab.name);
        instance = this;
    }

    public GameObject? GetPrefab(string name) => prefabs.GetValueOrDefault(name);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    static uint s_nextId;
    ZDO? zdo;
    Dictionary<string, System.Action<long>> rpcs = null!;

    // Makes a ZDO owned by this peer.
    void Awake()
    {
        rpcs = [];
        zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++s_nextId), m_owner = ZNet.GetUID() };
    }

    public ZDO GetZDO() => zdo!;
    public bool IsValid() => zdo != null && this != null;
    public bool IsOwner() => zdo!.m_owner == ZNet.GetUID();
    public bool HasOwner() => zdo!.m_owner != 0L;
    public void ClaimOwnership() => zdo!.m_owner = ZNet.GetUID();
    public void Register(string name, System.Action<long> handler) => rpcs[name] = handler;
    /// <summary>
    /// The target is ignored and the handler runs at once, with this peer as sender, whereas
    /// Valheim sends the call over the network to the peers named by target.
    /// </summary>
    public void InvokeRPC(long target, string method) => Receive(ZNet.GetUID(), method);

    // An RPC arriving from a peer: this one, or another player's.
    public void Receive(long sender, string method) => rpcs[method](sender);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc? instance;
    public const long Everybody = 0L;
    readonly Dictionary<string, System.Delegate> handlers = [];

    public ZRoutedRpc() => instance = this;

    public void Register<T>(string name, System.Action<long, T> handler) => handlers[name] = handler;
    public void Register<T, U, V>(string name, System.Action<long, T, U, V> handler) => handlers[name] = handler;

    // Delivered here when sent to everybody or to this peer; the other players
    // in this process run no mod, so they never answer.
    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        if ((target == Everybody || target == ZNet.GetUID()) && handlers.TryGetValue(method, out System.Delegate? handler))
            handler.DynamicInvoke([ZNet.GetUID(), .. parameters]);
    }
}

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = [];
    public string m_name = "";
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public float m_radius = 0.4f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    internal Vector3 m_moveDir;
    internal bool m_run;

    protected virtual void Awake() => s_characters.Add(this);
    protected virtual void OnDestroy() => s_characters.Remove(this);

    // Walks or runs the way its controller steers it.
    protected virtual void Update()
    {
        if (m_moveDir.sqrMagnitude <= 0f) return;
        transform.position += m_moveDir * ((m_run ? m_runSpeed : m_walkSpeed) * Time.deltaTime);
        transform.forward = m_moveDir;
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsDead() => m_health <= 0f;
    public float GetRadius() => m_radius;
    public float GetHealthPercentage() => m_health / m_maxHealth;
}

public interface IDoodadController
{
}

public class Player : Character
{
    public static Player? m_localPlayer;
    public string m_playerName = "";
    public long m_peerID;
    public readonly Dictionary<string, string> m_customData = [];
    public readonly List<ItemDrop.ItemData> m_inventory = [];
    public ItemDrop.ItemData? m_rightItem;
    internal IDoodadController? m_doodadController;

    public string GetPlayerName() => m_playerName;
    public ItemDrop.ItemData? GetCurrentWeapon() => m_rightItem;
    public IDoodadController? GetDoodadController() => m_doodadController;
    public bool IsAttached() => m_doodadController != null;

    // The host's way in for one frame's input.
    public void SetControls(Vector3 movedir, bool secondaryAttack, bool run)
    {
        // The secondaryAttack argument is ignored here, and only movement and running are kept.
        m_moveDir = movedir;
        m_run = run;
    }

    /// <summary>
    /// Writes the message to the console, where Valheim shows it on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine($"[{type}] {msg}");

    // Puts the item into the inventory and takes it off the ground.
    public bool Pickup(GameObject go, bool autoequip, bool autoPickupDelay)
    {
        ItemDrop? drop = go.GetComponent<ItemDrop>();
        if (drop == null) return false;
        m_inventory.Add(drop.m_itemData);
        Destroy(go);
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
        public GameObject? m_dropPrefab;

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character = null!;
    float m_spawnTime;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>()!;
        m_spawnTime = Time.time;
    }

    public System.TimeSpan GetTimeSinceSpawned() => System.TimeSpan.FromSeconds(Time.time - m_spawnTime);
    public void StopMoving() => m_character.m_moveDir = Vector3.zero;

    // Steps toward the point, walking or running; true within dist.
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 offset = point - transform.position;
        offset.y = 0f;
        m_character.m_moveDir = offset.normalized;
        m_character.m_run = run;
        return offset.sqrMagnitude <= dist * dist;
    }

    // Walks straight at go, stopping near it.
    private protected void Follow(GameObject go, float dt)
    {
        float distance = Utils.DistanceXZ(go.transform.position, transform.position);
        if (MoveTo(dt, go.transform.position, 3f, distance > 10f)) StopMoving();
    }
}

public class MonsterAI : BaseAI
{
    public GameObject? m_follow;
    public Character? m_targetCreature;
    public bool m_alerted;

    void Update()
    {
        if (m_follow != null) Follow(m_follow, Time.deltaTime);
        else StopMoving();
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject? GetFollowTarget() => m_follow;
    public Character? GetTargetCreature() => m_targetCreature;
    public bool IsAlerted() => m_alerted;
}

// The saddle on a tamed animal; a rider sets the animal's user.
public class Sadle : MonoBehaviour, IDoodadController
{
    public void Mount(Player rider)
    {
        rider.m_doodadController = this;
        GetComponent<ZNetView>()!.GetZDO().Set(ZDOVars.s_user, rider.m_peerID);
    }

    public void Dismount(Player rider)
    {
        rider.m_doodadController = null;
        GetComponent<ZNetView>()!.GetZDO().Set(ZDOVars.s_user, 0L);
    }
}

public class Tameable : MonoBehaviour
{
    public ItemDrop? m_saddleItem;
    public Sadle? m_saddle;
    private ZNetView m_nview = null!;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>()!;
        m_nview.Register("RPC_AddSaddle", RPC_AddSaddle);
        m_nview.Register("RPC_UnSummon", RPC_UnSummon);
    }

    // The owner puts the saddle on.
    public void RPC_AddSaddle(long sender)
    {
        if (m_nview.IsOwner() && m_saddle != null)
            m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
    }

    // Sends the animal home: a rider dismounts and it leaves the world.
    public void RPC_UnSummon(long sender)
    {
        foreach (Player player in Character.GetAllCharacters().OfType<Player>())
            if (m_saddle != null && ReferenceEquals(player.GetDoodadController(), m_saddle)) m_saddle.Dismount(player);
        Destroy(gameObject);
    }
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = [];
    public int m_maxSpawned = 2;

    // Rolls one prefab and spawns it beside the owner, following them. An owner
    // already at the limit of that kind sends the oldest one home first.
    public void Setup(Character owner, Vector3 velocity, ItemDrop.ItemData item)
    {
        GameObject prefab = m_spawnPrefab[Random.Range(0, m_spawnPrefab.Length)];
        string ownerName = owner is Player player ? player.GetPlayerName() : owner.m_name;
        List<ZNetView> same = Character.GetAllCharacters()
            .Where(c => c.name.StartsWith(prefab.name, System.StringComparison.Ordinal))
            .Select(c => c.GetComponent<ZNetView>()!)
            .Where(view => view.GetZDO().GetString(ZDOVars.s_follow) == ownerName).ToList();
        if (same.Count >= m_maxSpawned)
            same[0].InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
        Vector3 right = Vector3.Cross(Vector3.up, owner.transform.forward);
        Vector3 back = owner.transform.forward * (-1.5f * Random.Range(0, 4));
        GameObject spawned = Instantiate(prefab, owner.transform.position + right * 3f + back, Quaternion.identity);
        ZDO zdo = spawned.GetComponent<ZNetView>()!.GetZDO();
        zdo.Set(ZDOVars.s_follow, ownerName);
        zdo.Set(ZDOVars.s_maxInstances, m_maxSpawned);
        spawned.GetComponent<MonsterAI>()!.SetFollowTarget(owner.gameObject);
        Destroy(gameObject);
    }
}

public class Hud(GameObject rootObject)
{
    public static Hud? instance;
    public GameObject m_rootObject = rootObject;
    public bool IsVisible() => m_rootObject.activeSelf;
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Chat
{
    public static Chat? instance;
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class Localization(Dictionary<string, string> names)
{
    public static Localization instance = null!;

    // Replaces each $token the host names; others stay as they are.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$\w+", token => names.GetValueOrDefault(token.Value, token.Value));
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}
