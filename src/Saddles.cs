/*
 * Returns the saddle of an unsummoned spirit summon through a queued handoff. When a saddle is
 * newly fitted, the owning peer records the fitter's name on the ZDO. On unsummon, the owner
 * queues the fitter and then the summoner, and tries them in turn. A local recipient gets the
 * saddle at once, while a connected remote one is asked by routed RPC and has ReplySeconds to
 * confirm before Update moves on. With nobody left, the saddle drops where the animal stood.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SpiritAnimism;

// A saddle fitted on a spirit summon remembers who fitted it. When the summon
// is unsummoned, the saddle goes back to that player, failing that to the
// summoner, failing that it drops where the animal stood.
internal static class Saddles
{
    const string FitterKey = "SpiritAnimism.Fitter";
    const string TakeRpc = "SpiritAnimism_TakeSaddle";
    const string TakenRpc = "SpiritAnimism_SaddleTaken";
    /// <summary>
    /// Seconds a remote recipient has to send TakenRpc before Advance tries the next name.
    /// </summary>
    const float ReplySeconds = 2f;

    internal static ConfigEntry<bool> ReturnSaddle = null!;
    internal static ConfigEntry<bool> DismissWhileRiding = null!;

    /// <summary>
    /// Returns still awaiting a reply. An entry leaves the list when the saddle is taken locally,
    /// when the taker confirms, or when the saddle is dropped.
    /// </summary>
    readonly static List<Pending> _pending = [];
    /// <summary>
    /// Ids only grow within this process; a reply finds its pending return by this id.
    /// </summary>
    static long _nextId = 1;

    sealed class Pending
    {
        public long Id;
        public string PrefabName = "";
        public Vector3 Position;
        public Queue<string> Recipients = null!;
        public float Deadline;
    }

    public static void Init(ConfigFile config)
    {
        ReturnSaddle = config.Bind("Dismiss", "ReturnSaddle", true,
            "A saddle on a dismissed or unsummoned animal goes back to the player who fitted it, failing that to the summoner, failing that it drops where the animal stood. Off = the saddle is lost, as in the unmodded game.");
        DismissWhileRiding = config.Bind("Dismiss", "DismissWhileRiding", true,
            "Whether Dismiss also removes the animal you are riding. Off = your mount stays and the others go.");
    }

    static ZRoutedRpc? _registeredOn;

    // Registers the RPCs once per network session, and moves a return whose
    // recipient did not answer in time on to the next recipient.
    public static void Update()
    {
        RegisterRpcs();
        if (_pending.Count == 0)
            return;
        // Walks backwards because Advance can remove the entry being visited.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            if (Time.unscaledTime >= _pending[i].Deadline)
                Advance(_pending[i]);
        }
    }

    static void RegisterRpcs()
    {
        ZRoutedRpc? rpc = ZRoutedRpc.instance;
        // Comparing with the last instance registers again once a new session brings a fresh
        // ZRoutedRpc.
        if (rpc == null || rpc == _registeredOn)
            return;
        rpc.Register<string, string, long>(TakeRpc, OnTakeSaddle);
        rpc.Register<long>(TakenRpc, OnSaddleTaken);
        _registeredOn = rpc;
        // Returns from an earlier session are discarded; their saddles are neither given nor
        // dropped.
        _pending.Clear();
    }

    public static void Return(string prefabName, Vector3 position, string fitter, string summoner)
    {
        Queue<string> recipients = new();
        if (!string.IsNullOrEmpty(fitter))
            recipients.Enqueue(fitter);
        // The summoner is skipped when it is also the fitter, so nobody is asked twice, e.g.
        // fitter "A" and summoner "A" queue only "A".
        if (!string.IsNullOrEmpty(summoner) && summoner != fitter)
            recipients.Enqueue(summoner);
        Pending pending = new() { Id = _nextId++, PrefabName = prefabName, Position = position, Recipients = recipients };
        _pending.Add(pending);
        // Advance runs at once, so a local recipient has the saddle before Return comes back.
        Advance(pending);
    }

    static void Advance(Pending pending)
    {
        while (pending.Recipients.Count > 0)
        {
            string name = pending.Recipients.Dequeue();
            Player? local = Player.m_localPlayer;
            // Recipients are matched by player name, so the local player takes the saddle directly
            // without any RPC.
            if (local != null && local.GetPlayerName() == name)
            {
                Take(local, pending.PrefabName);
                _pending.Remove(pending);
                return;
            }
            // A name with no connected player is passed over at once, without waiting.
            if (IsConnected(name))
            {
                // Broadcast to every peer with the recipient's name as an argument; each peer
                // checks that name in OnTakeSaddle.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, TakeRpc, name, pending.PrefabName, pending.Id);
                // The entry stays in _pending until a reply arrives or Update sees this deadline
                // pass.
                pending.Deadline = Time.unscaledTime + ReplySeconds;
                Plugin.Log!.LogInfo($"Asked {name} to take a {pending.PrefabName}");
                return;
            }
        }
        // Reached once the queue is empty, including when the fitter and summoner are both blank
        // or offline.
        Drop(pending.PrefabName, pending.Position);
        _pending.Remove(pending);
    }

    static void OnTakeSaddle(long sender, string recipient, string prefabName, long id)
    {
        Player? local = Player.m_localPlayer;
        if (local == null || local.GetPlayerName() != recipient)
            return;
        // The prefab name arrives over the network, so nothing is spawned unless it is a spirit
        // summon's saddle.
        if (!IsSummonSaddle(prefabName))
        {
            Plugin.Log!.LogWarning($"Ignored a request to take {prefabName}, which is not a spirit summon's saddle");
            return;
        }
        Take(local, prefabName);
        // The reply goes only to the sender and carries the id, which clears exactly that pending
        // return.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, TakenRpc, id);
    }

    // Whether the prefab is the saddle item of one of the spirit summons.
    static bool IsSummonSaddle(string prefabName)
    {
        if (ZNetScene.instance == null)
            return false;
        foreach (SummonType type in Summons.Types)
        {
            GameObject? prefab = ZNetScene.instance.GetPrefab(type.PrefabName);
            Tameable? tameable = prefab != null ? prefab.GetComponent<Tameable>() : null;
            // A match needs the saddle item's game object name to equal the requested prefab name.
            if (tameable != null && tameable.m_saddleItem != null && tameable.m_saddleItem.gameObject.name == prefabName)
                return true;
        }
        return false;
    }

    static void OnSaddleTaken(long sender, long id)
    {
        // An id that is no longer pending, such as one cleared by a new session, removes nothing
        // and logs nothing.
        if (_pending.RemoveAll(pending => pending.Id == id) > 0)
            Plugin.Log!.LogInfo("Saddle taken by its recipient");
    }

    static void Take(Player player, string prefabName)
    {
        GameObject? prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            Plugin.Log!.LogWarning($"Unknown saddle prefab {prefabName}");
            return;
        }
        // Spawned half a unit above the player and handed straight to Pickup.
        GameObject item = Object.Instantiate(prefab, player.transform.position + Vector3.up * 0.5f, Quaternion.identity);
        player.Pickup(item, false, false);
    }

    static void Drop(string prefabName, Vector3 position)
    {
        GameObject? prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            Plugin.Log!.LogWarning($"Unknown saddle prefab {prefabName}");
            return;
        }
        // Spawned one unit above the spot and, if it has a Rigidbody, given an upward kick of 5.
        Rigidbody? body = Object.Instantiate(prefab, position + Vector3.up, Quaternion.identity).GetComponent<Rigidbody>();
        if (body != null)
            body.AddForce(Vector3.up * 5f, ForceMode.VelocityChange);
        Plugin.Log!.LogInfo($"Dropped a {prefabName} where the summon stood");
    }

    static bool IsConnected(string playerName)
    {
        if (ZNet.instance == null)
            return false;
        foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
        {
            if (player.m_name == playerName)
                return true;
        }
        return false;
    }

    // The local peer is named by its own player, any other peer through the
    // connected player list.
    static string SenderName(long sender)
    {
        if (sender == ZNet.GetUID())
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        if (ZNet.instance == null)
            return "";
        foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
        {
            if (player.m_characterID.UserID == sender)
                return player.m_name;
        }
        // An empty name means unknown; it is stored as the fitter and then skipped by Return.
        return "";
    }

    public static bool HasSaddle(Tameable tameable, ZNetView view)
    {
        // All three must hold: a saddle object and a saddle item on the Tameable, plus the ZDO's
        // saddle flag.
        return tameable.m_saddle != null && tameable.m_saddleItem != null && view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
    }

    public static bool IsRiding(Player player, Summon summon)
    {
        if (player.GetDoodadController() is not Sadle sadle)
            return false;
        Tameable? tameable = summon.Character.GetComponent<Tameable>();
        // Riding counts only when the player's doodad controller is this summon's own saddle
        // object.
        return tameable != null && tameable.m_saddle == sadle;
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.RPC_AddSaddle))]
    static class AddSaddlePatch
    {
        static void Prefix(Tameable __instance, ZNetView ___m_nview, out bool __state)
        {
            // Captured before the RPC runs, so the postfix can tell a newly fitted saddle from one
            // that was already on.
            __state = ___m_nview.IsValid() && HasSaddle(__instance, ___m_nview);
        }

        // Only the owner records the fitter, and only for a newly fitted
        // saddle: a saddle that was already on keeps its fitter.
        static void Postfix(Tameable __instance, ZNetView ___m_nview, long sender, bool __state)
        {
            if (__state || !___m_nview.IsValid() || !___m_nview.IsOwner())
                return;
            // Only spirit summon species are tracked; other tameable animals keep vanilla
            // behaviour.
            if (Summons.SpeciesOf(__instance.gameObject.name) == null)
                return;
            if (!HasSaddle(__instance, ___m_nview))
                return;
            string fitter = SenderName(sender);
            ___m_nview.GetZDO().Set(FitterKey, fitter);
            Plugin.Log!.LogInfo($"Saddle fitted by {(fitter == "" ? "an unknown player" : fitter)}");
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.RPC_UnSummon))]
    static class UnSummonPatch
    {
        // Only the owner returns the saddle, so one unsummon returns it once.
        static void Prefix(Tameable __instance, ZNetView ___m_nview)
        {
            // Off leaves the game's unsummon as it is, with the saddle lost.
            if (!ReturnSaddle.Value)
                return;
            // Runs before the game's unsummon, while the saddle flag and the stored names can
            // still be read.
            if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner())
                return;
            if (Summons.SpeciesOf(__instance.gameObject.name) == null)
                return;
            if (!HasSaddle(__instance, ___m_nview))
                return;
            ZDO zdo = ___m_nview.GetZDO();
            // The fitter is read from FitterKey, and the summoner is the name stored under
            // s_follow.
            Return(__instance.m_saddleItem.gameObject.name, __instance.transform.position,
                zdo.GetString(FitterKey), zdo.GetString(ZDOVars.s_follow));
        }
    }
}
