/*
 * Starts the mod and drives it. Awake applies all Harmony patches, binds every setting and
 * initialises each subsystem, and Update ticks them every frame. A secondary attack with the
 * Spirit Caller in hand also steps the summon pick. The config file is polled once a second and
 * reloaded when its write time changes. Each save of this plugin's file is rewritten so sections
 * appear in bind order.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SpiritAnimism;

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class PlayerSetControlsPatch
{
    private static void Postfix(Player __instance, bool secondaryAttack)
    {
        // Only the local player's own input cycles the pick; calls for other players, and calls
        // while the picker is disabled, are ignored.
        if (!secondaryAttack || !Picker.Enabled || __instance != Player.m_localPlayer)
            return;
        if (!Picker.IsSpiritCaller(__instance.GetCurrentWeapon()))
            return;
        Picker.Cycle();
    }
}

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "Zalvirio.SpiritAnimism";
    public const string Name = "SpiritAnimism";
    public const string Version = "0.5.0";

    internal static new ManualLogSource? Log;
    /// <summary>
    /// Kept so the save patch can tell this plugin's file apart from every other ConfigFile that
    /// saves.
    /// </summary>
    internal static ConfigFile? Settings;
    internal static ConfigEntry<KeyboardShortcut> DismissKey = null!;

    const float ConfigPollSeconds = 1f;
    float _nextConfigPoll;
    System.DateTime _configLastWrite;

    void Awake()
    {
        Log = Logger;
        Settings = Config;
        // Patches go in before any binding, so every later save of this config passes through
        // ConfigFileSavePatch.
        new Harmony(Guid).PatchAll();
        BindLooks();
        DismissKey = Config.Bind("Dismiss", "Key", new KeyboardShortcut(KeyCode.X, KeyCode.LeftAlt),
            "Dismisses all spirit summons you called, with the vanilla despawn effect.");
        Saddles.Init(Config);
        Formations.Init(Config);
        Picker.Init(Config);
        SummonPanel.Init(Config);
        // Taken once everything is bound, so the first poll compares against the file as it stands
        // after loading.
        _configLastWrite = System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath);
        Log.LogInfo($"{Name} {Version} loaded");
    }

    // One section per animal; only the first section carries the descriptions.
    void BindLooks()
    {
        Color32 defaultTint = new(64, 200, 255, 255);
        foreach (SummonType type in Summons.Types)
        {
            bool first = type == Summons.Types[0];
            type.Look = Config.Bind(type.Name, "Look", Look.Spirit,
                first ? "Spirit = the vanilla translucent ghost in your tint. Natural = the wild animal's own opaque body with a glow in your tint. Every animal's section takes the same settings." : "");
            type.Tint = Config.Bind(type.Name, "Tint", (Color)defaultTint,
                first ? "Body colour of the Spirit look, glow colour of the Natural look. Hex RRGGBBAA; alpha is ignored." : "");
            // The range is LookSpec.MaxGlow, the same bound TryParse clamps shared looks to, so
            // local and received glows cover one range.
            type.Glow = Config.Bind(type.Name, "Glow", 0.3f, new ConfigDescription(
                first ? "Body glow strength of the Natural look. 0 = plain wild animal." : "", new AcceptableValueRange<float>(0f, LookSpec.MaxGlow)));
            // EyeGlow is bound only for species with an eye mask; elsewhere it stays null, and
            // FromConfig reads it as 0.
            if (type.HasEyeMask)
            {
                type.EyeGlow = Config.Bind(type.Name, "EyeGlow", 0f, new ConfigDescription(
                    "Eye glow strength of the Natural look, drawn from the moose's own eye mask. Combine with Glow: body only, eyes only, or both at their own strengths.", new AcceptableValueRange<float>(0f, LookSpec.MaxGlow)));
            }
        }
    }

    void Update()
    {
        SummonLooks.Update();
        SummonPanel.Update();
        if (DismissKey.Value.IsDown() && Dismiss.InputIsFree())
            Dismiss.MySummons();
        Saddles.Update();
        Formations.Update();
        ReloadConfigIfEdited();
    }

    // Polls the config file's write time and reloads the settings when it
    // changes; a missing file is written again from the current settings.
    void ReloadConfigIfEdited()
    {
        // unscaledTime keeps the one-second poll running while game time is paused or slowed.
        if (Time.unscaledTime < _nextConfigPoll)
            return;
        _nextConfigPoll = Time.unscaledTime + ConfigPollSeconds;
        string path = Config.ConfigFilePath;
        if (!System.IO.File.Exists(path))
        {
            // Save goes through ConfigFileSavePatch. The write time is read after it, so the next
            // poll does not treat this write as an edit.
            Config.Save();
            _configLastWrite = System.IO.File.GetLastWriteTimeUtc(path);
            Log!.LogInfo("Config file recreated with the current settings");
            return;
        }
        // An equality test, so any change of write time triggers a reload, even one set backwards.
        if (System.IO.File.GetLastWriteTimeUtc(path) == _configLastWrite)
            return;
        try
        {
            Config.Reload();
        }
        catch (System.IO.IOException exception)
        {
            // Still being written; retried on the next poll.
            Log!.LogWarning($"Config not reloaded yet: {exception.Message}");
            // _configLastWrite is left as it was, so the next poll still sees a difference and
            // tries again.
            return;
        }
        _configLastWrite = System.IO.File.GetLastWriteTimeUtc(path);
        Log!.LogInfo("Config reloaded");
    }
}

// Rewrites the saved config file with its sections in the order they were
// bound, followed by any sections the file holds beyond them.
[HarmonyPatch(typeof(ConfigFile), nameof(ConfigFile.Save))]
internal static class ConfigFileSavePatch
{
    private static void Postfix(ConfigFile __instance)
    {
        // Other config files save through the same method and are left as written.
        if (__instance != Plugin.Settings)
            return;
        // Sections are listed in first-bound order, e.g. binding Bear and then Dismiss gives Bear,
        // Dismiss.
        List<string> sectionOrder = [];
        foreach (ConfigDefinition key in __instance.Keys)
        {
            if (!sectionOrder.Contains(key.Section))
                sectionOrder.Add(key.Section);
        }
        List<string> unbracketed = [];
        Dictionary<string, List<string>> bodies = [];
        // Lines before the first header collect here and stay at the top of the output.
        List<string> current = unbracketed;
        foreach (string line in System.IO.File.ReadAllLines(__instance.ConfigFilePath))
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith("[", System.StringComparison.Ordinal)
                && trimmed.EndsWith("]", System.StringComparison.Ordinal))
            {
                string section = trimmed.Substring(1, trimmed.Length - 2);
                // A repeated header reuses its section's list, so duplicate sections become one
                // block, with the second header line kept inside it.
                if (!bodies.TryGetValue(section, out current!))
                {
                    current = [];
                    bodies[section] = current;
                }
                // Sections found only in the file follow all bound ones, in the order they appear
                // in the file.
                if (!sectionOrder.Contains(section))
                    sectionOrder.Add(section);
            }
            current.Add(line);
        }
        List<string> output = new(unbracketed);
        foreach (string section in sectionOrder)
        {
            if (bodies.TryGetValue(section, out List<string>? lines))
                output.AddRange(lines);
        }
        // Each line read goes into exactly one list, and every section listed in bodies is also in
        // sectionOrder. Every line is therefore written back once, only reordered.
        System.IO.File.WriteAllLines(__instance.ConfigFilePath, output, BepInEx.Utility.UTF8NoBom);
    }
}
