using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static SpiritAnimism.Plugin;

namespace SpiritAnimism;

/// Choosing what the Spirit Caller conjures before the throw.
///
/// Cycle steps through the configured order, and the pick is kept in the
/// character's custom data, so the next cast is the same unless somebody
/// changes it. Random is the game's own roll, left to kinds with room when
/// SkipFull is on.
internal static class Picker
{
    public const string Random = "Random";

    private const string StaffItemName = "$item_staff_spiritcaller";
    private const string StaffPrefabName = "StaffSpiritCaller";
    // Another mod's picker for the same staff. Both narrowing the spawn list
    // would fight over the cast, so this picker steps aside while it is loaded.
    private const string OtherPickerGuid = "exampleauthor.pickyourspirit";
    internal static ConfigEntry<string> Order;
    internal static ConfigEntry<bool> SkipFull;

    /// Where the last Cycle left the pick, in the character's custom data.
    /// Absent means Random.
    private const string PickKey = "SpiritAnimism.Pick";

    private static bool _disabled;

    public static void Init(ConfigFile config)
    {
        Order = config.Bind("Pick", "Order",
            "Random, Bear, Moose, Boar, Wolf",
            "What the secondary attack cycles through with the Spirit Caller in hand, in this order. Random is the game's own roll. The current pick is remembered with your character.");
        SkipFull = config.Bind("Pick", "SkipFull", true,
            "Skip animals you already have at your staff's limit, both when cycling and in the Random roll, so a cast never sends your oldest one home. When every kind is full the game's own roll applies.");
        // The check is made once, at Init.
        if (Chainloader.PluginInfos.ContainsKey(OtherPickerGuid))
        {
            _disabled = true;
            Log.LogWarning("PickYourSpirit is loaded; SpiritAnimism's own picker is switched off to avoid fighting over the cast");
        }
    }

    public static bool Enabled => !_disabled;

    public static bool IsSpiritCaller(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        if (item.m_shared != null && item.m_shared.m_name == StaffItemName) return true;
        return item.m_dropPrefab != null && item.m_dropPrefab.name == StaffPrefabName;
    }

    public static SummonType CurrentType()
    {
        Player player = Player.m_localPlayer;
        // No local player or no saved entry gives null, which callers treat as Random.
        return player != null && player.m_customData.TryGetValue(PickKey, out string saved)
            ? Summons.Named(saved) : null;
    }

    /// Advance the pick one step and remember it.
    public static void Cycle()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        List<string> steps = Steps();
        if (steps.Count == 0) return;
        SummonType current = CurrentType();
        string currentName = current != null ? current.Name : Random;
        // FindIndex gives -1 when the current pick is not in the order, so stepping starts at the
        // first entry.
        int start = steps.FindIndex(s => string.Equals(s, currentName, StringComparison.OrdinalIgnoreCase));
        // Each step is tried at most once. When every step is a kind at its cap, the loop ends
        // with the stored pick unchanged.
        for (int skip = 1; skip <= steps.Count; skip++)
        {
            string next = steps[(start + skip) % steps.Count];
            SummonType type = Summons.Named(next);
            if (type != null && SkipFull.Value && IsAtCap(type)) continue;
            player.m_customData[PickKey] = type != null ? type.Name : Random;
            break;
        }
        // The message shows the stored pick even when nothing changed.
        player.Message(MessageHud.MessageType.Center, "Spirit: " + DisplayName(CurrentType()));
    }

    /// What the pick calls itself, by the creature's own name.
    public static string DisplayName(SummonType type)
    {
        if (type == null) return Random;
        // Before the scene exists, or when the wild prefab has no Character name, the type's own
        // Name is shown.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(type.WildPrefabName) : null;
        Character character = prefab != null ? prefab.GetComponent<Character>() : null;
        if (character == null || string.IsNullOrEmpty(character.m_name)) return type.Name;
        return Localization.instance.Localize(character.m_name);
    }

    /// At the owner's cap for this kind: as many out as the limit stored on
    /// their summons. No known limit means no cap.
    public static bool IsAtCap(SummonType type)
    {
        int owned = 0, max = 0;
        foreach (Summon summon in Summons.Mine())
        {
            if (summon.Species != type) continue;
            owned++;
            // The first summon with a non-zero stored limit sets max. Three out with a limit of 3
            // is at cap; a limit of 0 everywhere never is.
            if (max == 0) max = summon.Zdo.GetInt(ZDOVars.s_maxInstances);
        }
        return max > 0 && owned >= max;
    }

    /// The staff's spawn list without the kinds at their cap. When that leaves
    /// nothing out, or nothing at all, the list stays whole.
    public static GameObject[] WithRoom(GameObject[] spawnList)
    {
        List<GameObject> open = new List<GameObject>();
        foreach (GameObject prefab in spawnList)
        {
            if (prefab == null) continue;
            SummonType type = Summons.SpeciesOf(prefab.name);
            if (type == null || !IsAtCap(type)) open.Add(prefab);
        }
        // The original array comes back when every prefab has room or none has. Four kinds with
        // one full gives a three-entry array.
        return open.Count > 0 && open.Count < spawnList.Length ? open.ToArray() : spawnList;
    }

    private static List<string> Steps()
    {
        List<string> steps = new List<string>();
        foreach (string item in Order.Value.Split(','))
        {
            string s = item.Trim();
            if (s.Length == 0) continue;
            // Steps is rebuilt on every Cycle, so a bad entry is warned about each time.
            if (!string.Equals(s, Random, StringComparison.OrdinalIgnoreCase) && Summons.Named(s) == null)
            {
                Log.LogWarning($"Pick order entry '{s}' is not Random, Bear, Moose, Boar or Wolf; ignored");
                continue;
            }
            steps.Add(s);
        }
        return steps;
    }
}

/// Narrows the staff's spawn list to the pick before the ability rolls from it.
[HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
internal static class SpawnAbilitySetupPatch
{
    private static void Prefix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
    {
        // Only the local player's own casts with the Spirit Caller are narrowed.
        if (!Picker.Enabled || owner == null || owner != Player.m_localPlayer || !Picker.IsSpiritCaller(item)) return;
        if (__instance.m_spawnPrefab == null) return;   // nothing to narrow
        SummonType type = Picker.CurrentType();
        if (type == null)
        {
            // Random: leave out kinds at their cap, or the roll may send the
            // oldest one home.
            if (Picker.SkipFull.Value) __instance.m_spawnPrefab = Picker.WithRoom(__instance.m_spawnPrefab);
            return;
        }
        foreach (GameObject prefab in __instance.m_spawnPrefab)
        {
            // Prefab names are compared exactly.
            if (prefab == null || prefab.name != type.PrefabName) continue;
            // The roll then has a single choice.
            __instance.m_spawnPrefab = new[] { prefab };
            return;
        }
        Log.LogWarning($"{type.PrefabName} is not in the staff's spawn list; this cast stays random");
    }
}
