/*
 * Builds a small test world for the SpiritAnimism plugin and plays a player's actions in it, one
 * text line at a time. The constructor wipes the last world and sets up localization. It creates
 * inactive prefabs: a saddle, the Spirit Caller staff, its spawn ability, and a wild and a
 * summoned version of each kind in Kinds. It hands them to ZNetScene, places the local player
 * holding the staff, and only then loads the plugins, so they find all of this when woken. Act
 * turns a line into one call and then runs a frame. Status prints summons, panel text, inventory,
 * ground items and the pick from what the world holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SpiritAnimism.Example;

/// The host's part: a small world with the local player holding the Spirit
/// Caller, the plugin loaded through the loader, and a player's actions, each
/// followed by at least one frame.
public sealed class World
{
    /// <summary>
    /// Seconds each frame advances the clock; wait turns seconds into frames with it, so "wait 0.5"
    /// runs 25 frames.
    /// </summary>
    const float FrameSeconds = 0.02f;
    public const string PlayerName = "Astrid";
    /// <summary>
    /// Kind is the name used in actions and printed by Status; Wild names the prefabs (a summon
    /// prefab is Wild + "_spiritcaller", e.g. "Bjorn_spiritcaller"); Token is the Character name;
    /// Radius goes only to the summon.
    /// </summary>
    static readonly (string Kind, string Wild, string Token, float Radius)[] Kinds =
        [("Bear", "Bjorn", "$enemy_bjorn", 0.6f), ("Boar", "Boar", "$enemy_boar", 0.4f),
         ("Moose", "Moose", "$enemy_moose", 0.6f), ("Wolf", "Wolf", "$enemy_wolf", 0.4f)];
    static readonly int TintColor = Shader.PropertyToID("_TintColor");
    static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");

    public readonly Player Player;
    readonly ItemDrop.ItemData staff;
    readonly GameObject ability;
    /// <summary>
    /// Peer ids for joined players: the local player has 1, the first join gets 100, the next 101.
    /// </summary>
    long nextPeer = 100;

    /// Builds the world, then loads the plugin (after any other plugins given)
    /// with its config in configPath.
    public World(string configPath, params Assembly[] otherPlugins)
    {
        // A new world is a fresh game: nothing of the last one stays loaded.
        Object.DestroyAll();
        // The plugin registry and this plugin's Harmony patches are cleared as well, so a new load
        // doesn't find the previous instance registered or its patches still applied.
        Chainloader.PluginInfos.Clear();
        new HarmonyLib.Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        new ZNet(1);
        new ZRoutedRpc();
        // Display names for the tokens the prefabs use; Status localizes inventory item names
        // through this table.
        Localization.instance = new Localization(new Dictionary<string, string>
        {
            ["$enemy_bjorn"] = "Bear", ["$enemy_boar"] = "Boar", ["$enemy_moose"] = "Moose", ["$enemy_wolf"] = "Wolf",
            ["$item_saddle_spirit"] = "Spirit saddle", ["$item_staff_spiritcaller"] = "Spirit Caller"
        });

        var prefabs = new List<GameObject>();
        GameObject saddle = Prefab("SaddleSpirit", prefabs);
        saddle.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_saddle_spirit";
        saddle.AddComponent<Rigidbody>();
        GameObject staffPrefab = Prefab("StaffSpiritCaller", prefabs);
        staff = staffPrefab.AddComponent<ItemDrop>().m_itemData;
        staff.m_shared.m_name = "$item_staff_spiritcaller";
        staff.m_dropPrefab = staffPrefab;
        // The staff's spawn ability allows 2 spawned at once; its prefab list is filled after the
        // loop, once the summon prefabs exist.
        ability = Prefab("staff_spiritcaller_spawn", prefabs);
        var spawn = ability.AddComponent<SpawnAbility>();
        spawn.m_maxSpawned = 2;

        foreach (var (_, wild, token, radius) in Kinds)
        {
            // One 4x4 body texture with every pixel grey 90 and alpha 255, shared by the wild and
            // the summoned material of the same kind.
            var body = Texture(wild + "_d", 4, _ => 90);
            var wildMaterial = new Material(wild + "_mat", ("_MainTex", body), ("_EmissionColor", new Color(0f, 0f, 0f)));
            // Only the moose gets an emission map: in this 4-wide texture pixel 5 (row 1, column
            // 1) is 255, pixel 6 (row 1, column 2) is 128, all others 0.
            if (wild == "Moose")
                wildMaterial.SetTexture(EmissionMap, Texture("Moose_eyemask", 4, i => i == 5 ? 255 : i == 6 ? 128 : 0));
            GameObject wildPrefab = Prefab(wild, prefabs);
            wildPrefab.AddComponent<Character>().m_name = token;
            wildPrefab.AddComponent<Renderer>().sharedMaterials = [wildMaterial];

            GameObject summon = Prefab(wild + "_spiritcaller", prefabs);
            var character = summon.AddComponent<Character>();
            // The summoned Character is named after the wild token with "_spirit" added, e.g.
            // "$enemy_bjorn_spirit".
            character.m_name = token + "_spirit";
            character.m_radius = radius;
            summon.AddComponent<ZNetView>();
            summon.AddComponent<MonsterAI>();
            var tameable = summon.AddComponent<Tameable>();
            tameable.m_saddle = summon.AddComponent<Sadle>();
            tameable.m_saddleItem = saddle.GetComponent<ItemDrop>();
            // The summoned body keeps the wild texture but carries a tint of (0.3, 0.6, 1, 0.5)
            // and no emission colour.
            summon.AddComponent<Renderer>().sharedMaterials =
                [new Material(wild + "_spirit", ("_MainTex", body), ("_TintColor", new Color(0.3f, 0.6f, 1f, 0.5f)))];
        }
        // Only the four summon prefabs, in Kinds order: Bjorn, Boar, Moose, Wolf.
        spawn.m_spawnPrefab = prefabs.Where(p => p.name.EndsWith("_spiritcaller", StringComparison.Ordinal)).ToArray();
        // Other looks summon prefabs up by name through ZNetScene.instance, so every prefab is
        // handed over here.
        new ZNetScene(prefabs);

        // The local player: peer 1 at the origin, holding the staff in the right hand.
        Player = AddPlayer(PlayerName, 1, Vector3.zero);
        Player.m_localPlayer = Player;
        Player.m_rightItem = staff;
        // HUD, font asset and chat exist before the plugins load, because Chainloader.Load
        // attaches each plugin to an active manager object, which runs its Awake at once.
        Hud.instance = new Hud(new GameObject("HudRoot"));
        new TMP_FontAsset { name = "Valheim-AveriaSansLibre", material = new Material("Valheim-AveriaSansLibre Atlas Material") };
        Chat.instance = new Chat();

        // Must come before loading: each plugin's constructor joins Paths.ConfigPath with its GUID
        // and ".cfg" to choose its config file.
        Paths.ConfigPath = configPath;
        // Other plugins are constructed and woken first, so they are already in
        // Chainloader.PluginInfos when this plugin wakes.
        foreach (Assembly assembly in otherPlugins)
            Chainloader.Load(assembly);
        Chainloader.Load(typeof(Plugin).Assembly);
        // One frame so each behaviour's Update runs once before the first action.
        Frames(1);
    }

    /// <summary>
    /// Prefabs stay inactive, so components added to them aren't woken; only copies made by
    /// Instantiate run.
    /// </summary>
    static GameObject Prefab(string name, List<GameObject> prefabs)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefabs.Add(prefab);
        return prefab;
    }

    /// <summary>
    /// grey maps a pixel index (row-major, 0 to size*size-1) to a grey level cast to a byte; Apply
    /// copies the pixels to the GPU side.
    /// </summary>
    static Texture2D Texture(string name, int size, Func<int, int> grey)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
        texture.SetPixels32(Enumerable.Range(0, size * size)
            .Select(i => new Color32((byte)grey(i), (byte)grey(i), (byte)grey(i), 255)).ToArray());
        texture.Apply();
        return texture;
    }

    Player AddPlayer(string name, long peer, Vector3 position)
    {
        var player = new GameObject(name).AddComponent<Player>();
        player.m_playerName = name;
        player.m_peerID = peer;
        player.transform.position = position;
        return player;
    }

    static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            Engine.Frame(FrameSeconds);
    }

    static void Say(string text) => System.Console.WriteLine(text);

    /// Plays one action line; an action it can't play is said and skipped.
    public void Act(string line)
    {
        // Words are split on spaces with empties dropped; a blank line plays nothing and runs no
        // frame.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        try
        {
            switch (words[0])
            {
                case "secondary": Player.SetControls(Vector3.zero, true, false); break;
                case "cast": Cast(); break;
                case "equip": Player.m_rightItem = words[1] == "staff" ? staff : null; break;
                // Key names are parsed ignoring case, e.g. "keys leftalt s"; they count only for
                // the frame run after this action.
                case "keys": Input.Press(words.Skip(1).Select(key => Enum.Parse<KeyCode>(key, true))); break;
                // Returns instead of breaking, so no extra frame follows: "wait 1" runs exactly 50
                // frames.
                case "wait": Frames((int)MathF.Round(Number(words[1]) / FrameSeconds)); return;
                case "move": Move(new Vector3(Number(words[1]), 0f, Number(words[2]))); break;
                case "chat": Chat.instance!.m_focused = words[1] == "open"; break;
                // A joined player gets the next peer id and stands at the given x and z.
                case "join": AddPlayer(words[1], nextPeer++, new Vector3(Number(words[2]), 0f, Number(words[3]))); break;
                case "leave": Object.Destroy(Named(words[1]).gameObject); break;
                case "other": Other(words[1], words[2], words[3], words[4]); break;
                // Without a name the saddle RPC goes to everybody; with one it is passed to
                // ZNetView.Receive with that player's peer id.
                case "saddle": Saddle(Summon(words[1]), words.Length > 2 ? Named(words[2]) : null); break;
                case "ride": Ride(words[1]); break;
                case "unsummon": Summon(words[1]).GetComponent<ZNetView>()!.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon"); break;
                case "status": Status(); break;
                // An unknown first word is reported and runs no frame.
                default: Say($"Unknown action '{words[0]}'"); return;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or KeyNotFoundException or InvalidOperationException)
        {
            Say($"Can't play '{line}': {e.Message}");
            return;
        }
        // Each played action is followed by one frame, so the plugin's Update sees it.
        Frames(1);
    }

    /// <summary>
    /// Invariant culture, so "1.5" reads as one and a half in any locale.
    /// </summary>
    static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    // The staff's attack: its spawn ability is made for the cast and set up
    // by the caster.
    void Cast()
    {
        if (Player.GetCurrentWeapon() != staff)
        {
            Say("Nothing to cast with");
            return;
        }
        // A copy of the ability prefab is made at the player's position, and so woken, then set up
        // with the player and the staff item.
        Object.Instantiate(ability, Player.transform.position, Quaternion.identity)
            .GetComponent<SpawnAbility>()!.Setup(Player, Vector3.zero, staff);
    }

    /// <summary>
    /// Faces the horizontal direction of travel and jumps there: from the origin to (3, 0, 4)
    /// forward becomes (0.6, 0, 0.8); a move to the current position keeps the facing.
    /// </summary>
    void Move(Vector3 to)
    {
        Vector3 way = to - Player.transform.position;
        way.y = 0f;
        if (way.sqrMagnitude > 0f)
            Player.transform.forward = way.normalized;
        Player.transform.position = to;
    }

    static Player? Find(string name) =>
        Character.GetAllCharacters().OfType<Player>().FirstOrDefault(p => p.GetPlayerName() == name);

    static Player Named(string name) => Find(name) ?? throw new KeyNotFoundException($"no player {name}");

    /// <summary>
    /// Summons are found by name, which copies keep with "(Clone)" added; the 1-based numbers in
    /// actions index this list in GetAllCharacters order.
    /// </summary>
    static List<Character> Summons() =>
        Character.GetAllCharacters().Where(c => c.name.Contains("_spiritcaller", StringComparison.Ordinal)).ToList();

    /// <summary>
    /// 0, a negative number or one past the count throws KeyNotFoundException; a non-number throws
    /// FormatException.
    /// </summary>
    static Character Summon(string number)
    {
        List<Character> summons = Summons();
        int n = int.Parse(number, CultureInfo.InvariantCulture);
        return n >= 1 && n <= summons.Count ? summons[n - 1] : throw new KeyNotFoundException($"no summon {n}");
    }

    // A summon that another player called, owned here, carrying the look and
    // formation text that their client shares ("none" for neither).
    void Other(string caller, string kind, string look, string formation)
    {
        // Kind matches ignoring case, so "bear" gives Bjorn; an unknown kind makes First throw
        // InvalidOperationException.
        string wild = Kinds.First(k => k.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)).Wild;
        Player? owner = Find(caller);
        // Placed 3 units to the left of the caller, or of the local player if the caller isn't
        // here: facing +z at the origin, Cross(up, forward) is (1, 0, 0), so the summon lands at
        // (-3, 0, 0).
        Transform near = (owner ?? Player).transform;
        GameObject summon = Object.Instantiate(ZNetScene.instance!.GetPrefab(wild + "_spiritcaller")!,
            near.position - Vector3.Cross(Vector3.up, near.forward) * 3f, Quaternion.identity);
        ZDO zdo = summon.GetComponent<ZNetView>()!.GetZDO();
        // The follow name is stored even when no such player exists; the AI target is set only
        // when one does.
        zdo.Set(ZDOVars.s_follow, caller);
        if (look != "none") zdo.Set("SpiritAnimism.Look", look);
        if (formation != "none") zdo.Set("SpiritAnimism.Formation", formation);
        if (owner != null) summon.GetComponent<MonsterAI>()!.SetFollowTarget(owner.gameObject);
    }

    void Saddle(Character summon, Player? fitter)
    {
        ZNetView view = summon.GetComponent<ZNetView>()!;
        if (fitter == null) view.InvokeRPC(ZNetView.Everybody, "RPC_AddSaddle");
        else view.Receive(fitter.m_peerID, "RPC_AddSaddle");
    }

    void Ride(string which)
    {
        // "ride none" dismounts only if the player is controlling a saddle; otherwise it does
        // nothing.
        if (which == "none")
        {
            if (Player.GetDoodadController() is Sadle ridden) ridden.Dismount(Player);
            return;
        }
        Character summon = Summon(which);
        if (!summon.GetComponent<ZNetView>()!.GetZDO().GetBool(ZDOVars.s_haveSaddleHash))
            Say($"Summon {which} has no saddle");
        else
            summon.GetComponent<Sadle>()!.Mount(Player);
    }

    // What a player would see: the summons around them, the panel, the
    // inventory, items on the ground, and the pick.
    void Status()
    {
        Vector3 forward = Player.transform.forward, right = Vector3.Cross(Vector3.up, forward);
        // Offsets relative to the player's facing: at the origin facing +z, a thing at (-3, 0, 0)
        // prints "right -3.0 forward 0.0".
        string Where(Vector3 at) => string.Format(CultureInfo.InvariantCulture, "right {0:0.0} forward {1:0.0}",
            Vector3.Dot(at - Player.transform.position, right), Vector3.Dot(at - Player.transform.position, forward));
        List<Character> summons = Summons();
        for (int i = 0; i < summons.Count; i++)
        {
            Character summon = summons[i];
            ZDO zdo = summon.GetComponent<ZNetView>()!.GetZDO();
            // A rider peer of 0 means none; otherwise the player with that peer id is named, and
            // none found throws InvalidOperationException, which Act catches.
            long rider = zdo.GetLong(ZDOVars.s_user);
            Say($"summon {i + 1}: {Kinds.First(k => summon.name.StartsWith(k.Wild + "_", StringComparison.Ordinal)).Kind}" +
                $" called by {zdo.GetString(ZDOVars.s_follow)}, {Where(summon.transform.position)}," +
                $" health {summon.GetHealthPercentage() * 100f:0}%, {(zdo.GetBool(ZDOVars.s_haveSaddleHash) ? "saddled" : "no saddle")}," +
                $" rider {(rider == 0L ? "none" : Character.GetAllCharacters().OfType<Player>().First(p => p.m_peerID == rider).GetPlayerName())}");
            foreach (Material? material in summon.GetComponent<Renderer>()!.sharedMaterials)
                Say($"  body {material!.name}" +
                    (material.HasProperty(TintColor) ? $" tint {Colour(material.GetColor(TintColor))}" : "") +
                    (material.HasProperty(EmissionColor) ? $" emission {Colour(material.GetColor(EmissionColor))}" : "") +
                    (material.GetTexture(EmissionMap) is Texture map ? $" map {map.name}" : ""));
        }
        Transform hud = Hud.instance!.m_rootObject.transform;
        // Only active texts and Fill images count; text 0 is printed as the panel header with the
        // panel's position and scale, and each later text i is paired with fill i - 1, whose width
        // is shown as its bar.
        TMP_Text[] lines = hud.gameObject.GetComponentsInChildren<TMP_Text>(false);
        Image[] fills = hud.gameObject.GetComponentsInChildren<Image>(false).Where(image => image.name == "Fill").ToArray();
        RectTransform? panel = hud.GetComponentsInChildren<RectTransform>(false).FirstOrDefault(r => r.name == "SpiritAnimismPanel");
        if (panel == null)
            Say("panel: hidden");
        for (int i = 0; i < lines.Length; i++)
        {
            // Rich-text tags are stripped: "<b>Bear</b>" prints as "Bear".
            string text = Regex.Replace(lines[i].text, "<[^>]+>", "");
            if (i == 0)
                Say($"panel at {panel!.anchoredPosition} scale {panel.localScale.x:0.##}: {text}");
            else
                Say($"panel row: {text} | bar {((RectTransform)fills[i - 1].transform).sizeDelta.x:0}");
        }
        Say("inventory: " + string.Join(", ", Player.m_inventory.Select(item => Localization.instance.Localize(item.m_shared.m_name))));
        // Prefabs are inactive, so only active copies are listed.
        foreach (ItemDrop item in Resources.FindObjectsOfTypeAll<ItemDrop>().Where(drop => drop.gameObject.activeSelf))
            Say($"on the ground: {item.name}, {Where(item.transform.position)}");
        // The pick comes from the player's custom data and prints as "Random" when the key is
        // absent.
        Say("pick: " + Player.m_customData.GetValueOrDefault("SpiritAnimism.Pick", "Random"));
    }

    static string Colour(Color c) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", c.r, c.g, c.b, c.a);
}
