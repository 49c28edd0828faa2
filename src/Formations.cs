/*
 * Places each summon that follows a player on a spot around that player and overrides the game's
 * follow step to walk it there. A Formation turns a follower count, a base distance and a
 * neighbour gap into slots relative to the owner. Formations picks the formation from local config
 * or, for other players' summons, from a string stored on the summon, then recomputes world
 * targets per owner name at most four times a second in a shared FollowState. The Harmony prefix
 * on BaseAI.Follow reads that target and stops, waits or steps around a blocker. Init must run
 * before Update and before any summon follows, because both use the config entries and file path
 * it sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static SpiritAnimism.Plugin;

namespace SpiritAnimism;

/// One position in a formation, in metres from the owner. Metres rather than
/// compass points: movement is free and faces whatever the owner faces.
internal readonly struct Slot
{
    /// <summary>
    /// Metres to the owner's right; negative values are to the left.
    /// </summary>
    public readonly float Right;
    public readonly float Forward;

    /// Which kind must hold it, or null for whoever is first. A reserved slot
    /// stays empty for an absent kind rather than reaching for a handy follower
    /// of the other kind.
    public readonly SummonType Kind;

    /// <summary>
    /// Kind defaults to null, so a slot given only coordinates is open to any follower.
    /// </summary>
    public Slot(float right, float forward, SummonType kind = null) { Right = right; Forward = forward; Kind = kind; }

    /// <summary>
    /// Expects a flat, unit-length forward (Refresh passes Flat output). Example: forward (0,0,1),
    /// Right 3, Forward -2 gives origin + (3,0,-2).
    /// </summary>
    public Vector3 WorldPosition(Vector3 origin, Vector3 forward)
    {
        // Crossing world up with forward gives the horizontal right-hand direction, so Right and
        // Forward turn with the owner's facing.
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        return origin + right * Right + forward * Forward;
    }
}

/// How the summons following an owner spread out around them. Built in: Leader,
/// Defense, Bubble. Zalvirio.SpiritAnimism.Formations.cfg beside the config adds more.
internal abstract class Formation
{
    public static readonly Formation Leader = new LeaderFormation();
    public static readonly Formation Defense = new DefenseFormation();
    public static readonly Formation Bubble = new BubbleFormation();
    /// <summary>
    /// Order of the BuiltInNamed search; LoadFile also checks against these names to refuse
    /// redefining them.
    /// </summary>
    public static readonly Formation[] BuiltIn = { Leader, Defense, Bubble };
    public abstract string Name { get; }

    /// Slots for this many summons, given the preferred distance from the owner
    /// and the gap between neighbouring slots.
    public abstract List<Slot> Layout(int count, float distance, float gap);

    /// <summary>
    /// Case-insensitive, so "defense" finds Defense; null lets Named go on to the custom
    /// formations.
    /// </summary>
    public static Formation BuiltInNamed(string name)
    {
        foreach (Formation formation in BuiltIn)
            if (string.Equals(formation.Name, name, StringComparison.OrdinalIgnoreCase)) return formation;
        return null;
    }

    /// Extra rows and rings sit this much further out than the one in front.
    public const float RowSpacing = 3f;

    /// n points spread evenly on a circle of radius r, the first straight ahead.
    protected static void Ring(List<Slot> slots, int n, float r)
    {
        for (int i = 0; i < n; i++)
        {
            // Angle runs from forward toward the right. Example: n 4, r 5 gives (0,5), (5,0),
            // (0,-5), (-5,0). An n of 0 adds nothing.
            float a = i * 2f * Mathf.PI / n;
            slots.Add(new Slot(r * Mathf.Sin(a), r * Mathf.Cos(a)));
        }
    }
}

/// Arcs behind the owner. A row that cannot hold everyone gains another further
/// back rather than overlapping itself.
internal sealed class LeaderFormation : Formation
{
    private const float ArcRadians = 2.7925267f; // 160 degrees: behind the shoulders, not on them
    public override string Name => "Leader";

    public override List<Slot> Layout(int count, float distance, float gap)
    {
        List<Slot> slots = new List<Slot>(count);
        // Adds rows until every summon has a slot, each row RowSpacing further out; a count of 0
        // returns an empty list.
        for (int row = 0; slots.Count < count; row++)
        {
            float r = distance + row * RowSpacing;
            // Arc length divided by gap, plus one for the end point. Example: r 5, gap 3 gives
            // floor(13.96 / 3) + 1 = 5 slots in the first row.
            int capacity = Mathf.Max(1, Mathf.FloorToInt(r * ArcRadians / gap) + 1);
            int n = Mathf.Min(count - slots.Count, capacity);
            // Radians per neighbour, so that r × step along the arc equals gap.
            float step = gap / r;   // neighbours stand gap apart along the arc
            List<float> angles = new List<float>(n);
            // Angles are centred on zero. Example: n 3 gives -step, 0, step.
            for (int i = 0; i < n; i++) angles.Add((i - (n - 1) / 2f) * step);
            // Sorting by size puts the first slots, which go to the oldest followers, nearest the
            // middle.
            angles.Sort((a, b) => Mathf.Abs(a).CompareTo(Mathf.Abs(b)));   // directly behind first
            foreach (float angle in angles)
                slots.Add(new Slot(r * Mathf.Sin(angle), -r * Mathf.Cos(angle)));
        }
        return slots;
    }
}

/// Rings around the owner. Only as many points per ring as fit with room to
/// stand between them, so the ring grows when the summons do.
internal sealed class DefenseFormation : Formation
{
    public override string Name => "Defense";

    public override List<Slot> Layout(int count, float distance, float gap)
    {
        List<Slot> slots = new List<Slot>(count);
        for (int ring = 0; slots.Count < count; ring++)
        {
            float r = distance + ring * RowSpacing;
            // Circumference divided by gap. Example: r 5, gap 3 gives floor(10.47) = 10 points, at
            // least 1.
            int capacity = Mathf.Max(1, Mathf.FloorToInt(2f * Mathf.PI * r / gap));
            // A ring that is only part full is still spread over the whole circle.
            Ring(slots, Mathf.Min(count - slots.Count, capacity), r);
        }
        return slots;
    }
}

/// One ring, always around the owner, whatever the radius has to become.
internal sealed class BubbleFormation : Formation
{
    public override string Name => "Bubble";

    public override List<Slot> Layout(int count, float distance, float gap)
    {
        List<Slot> slots = new List<Slot>(count);
        // The radius grows until count × gap fits the circumference. Example: 12 summons, gap 3
        // give 36 / 6.28 = 5.73, which beats a distance of 5.
        Ring(slots, count, Mathf.Max(distance, count * gap / (2f * Mathf.PI)));
        return slots;
    }
}

/// A formation from the formations file: the listed slots, and a Leader arc
/// behind for any summon left over.
internal sealed class CustomFormation : Formation
{
    private readonly string _name;
    public readonly List<Slot> Slots;

    public CustomFormation(string name, List<Slot> slots)
    { _name = name; Slots = slots; }

    public override string Name => _name;

    public override List<Slot> Layout(int count, float distance, float gap)
    {
        // Copied so the overflow arc never grows the stored Slots. The listed slots come first
        // even when there are more of them than followers, and Assign pairs only as many as it
        // can.
        List<Slot> slots = new List<Slot>(Slots);
        if (count > slots.Count)
        {
            // Start the overflow arc beyond every slot that is not well ahead,
            // so overflow does not land among them.
            float foremost = 0f;
            // Only slots no further forward than gap count. With the default Escort and gap 3, the
            // Bear slots at forward 10 are skipped and (±2.5,-6) at 6.5 m is foremost, so clear =
            // max(5, 6.5 + 3) = 9.5.
            foreach (Slot slot in Slots)
                if (slot.Forward <= gap)
                    foremost = Mathf.Max(foremost, Mathf.Sqrt(slot.Right * slot.Right + slot.Forward * slot.Forward));
            float clear = Mathf.Max(distance, foremost + Mathf.Max(RowSpacing, gap));
            // The overflow is a Leader arc whose first row starts at that clear radius.
            slots.AddRange(Leader.Layout(count - slots.Count, clear, gap));
        }
        return slots;
    }
}

/// Where each following summon stands, and the Follow patch that walks it there.
/// Custom formations come from a file beside the config, reread when it changes.
internal static class Formations
{
    private const string FileName = "Zalvirio.SpiritAnimism.Formations.cfg";
    private const string SpecVersion = "1";
    private const float RefreshSeconds = 0.25f;
    private const float FilePollSeconds = 1f;
    /// <summary>
    /// DeadZone is larger than ArriveWithin, so a summon already near its slot stops without
    /// nudging back and forth.
    /// </summary>
    private const float DeadZone = 2f;             // near enough to the slot to stand still
    private const float ArriveWithin = 1f;
    /// <summary>
    /// Beyond this many metres from its slot a summon runs instead of walking.
    /// </summary>
    private const float RunBeyond = 10f;
    private const float SettleAfterSeconds = 1f;   // the owner stood still this long: the formation stops turning
    /// <summary>
    /// A settled formation is released once the owner strays more than distance plus this margin
    /// from the anchor.
    /// </summary>
    private const float SettleBreakMargin = 3f;
    private const float FreezeDistance = 5f;
    /// <summary>
    /// Dot of flat directions: 0.8 is a cone of about 37 degrees either side of the owner's facing.
    /// </summary>
    private const float FreezeFacingDot = 0.8f;

    internal static ConfigEntry<string> Chosen;
    internal static ConfigEntry<float> Distance;
    internal static ConfigEntry<float> Buffer;

    /// The owner's formation and distance on each summon, for other clients to read.
    internal static readonly int FormationKey = "SpiritAnimism.Formation".GetStableHashCode();

    private static string _filePath;
    private static DateTime _fileLastWrite;
    private static float _nextFilePoll;

    /// <summary>
    /// Case-insensitive, so [escort] and [Escort] are one formation and the later section replaces
    /// the earlier one.
    /// </summary>
    private static readonly Dictionary<string, CustomFormation> _custom =
        new Dictionary<string, CustomFormation>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each unknown name warns once per load; a reload clears this so a name still missing warns
    /// again.
    /// </summary>
    private static readonly HashSet<string> _warnedUnknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the owner's player name, the same name Refresh matches with CalledBy.
    /// </summary>
    private static readonly Dictionary<string, FollowState> _states = new Dictionary<string, FollowState>();

    /// <summary>
    /// Binds BaseAI's non-public MoveTo once as an open-instance delegate. The arguments are the
    /// instance, dt, target, arrival distance and run flag. The method must match this shape, or
    /// creating the delegate throws when the class is first used.
    /// </summary>
    private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
        (Func<BaseAI, float, Vector3, float, bool, bool>)Delegate.CreateDelegate(
            typeof(Func<BaseAI, float, Vector3, float, bool, bool>),
            AccessTools.Method(typeof(BaseAI), "MoveTo"));

    /// <summary>
    /// Lines starting with # are skipped by LoadFile, so the ## help text does not count as a slot.
    /// </summary>
    private const string DefaultFile =
        "## SpiritAnimism formations. Each [Name] below is a formation you can pick with\n" +
        "## Formation = Name in Zalvirio.SpiritAnimism.cfg. One line per slot:\n" +
        "##   SlotN = right, forward          metres from you; negative = left / behind\n" +
        "##   SlotN = Kind, right, forward    reserved for one kind: Bear, Boar, Moose or Wolf\n" +
        "## You stand at 0, 0 and the shape turns with you. A reserved slot stays empty when\n" +
        "## that kind is not out. Summons beyond the listed slots form a Leader arc behind you.\n" +
        "## Leader, Defense and Bubble are built in and cannot be redefined here.\n" +
        "## Edits apply while you play.\n" +
        "\n" +
        "[Escort]\n" +
        "Slot1 = Bear, 3, 10\n" +
        "Slot2 = Bear, -3, 10\n" +
        "Slot3 = Wolf, 3, -2\n" +
        "Slot4 = Wolf, -3, -2\n" +
        "Slot5 = 0, -5\n" +
        "Slot6 = 2.5, -6\n" +
        "Slot7 = -2.5, -6\n";

    public static void Init(ConfigFile config)
    {
        // Any name that is neither built in nor in the file falls back to Leader in Named.
        Chosen = config.Bind("Formations", "Formation", "Leader",
            "How your summons arrange themselves around you while following. Leader = an arc behind you. Defense = a ring around you, more rings when full. Bubble = one ring that widens to fit. Or the name of a formation from Zalvirio.SpiritAnimism.Formations.cfg beside this file.");
        Distance = config.Bind("Formations", "Distance", 5f,
            new ConfigDescription("How far the nearest row or ring stands from you, in metres.",
                new AcceptableValueRange<float>(3f, 20f)));
        Buffer = config.Bind("Formations", "Buffer", 1f,
            new ConfigDescription("Air between animals, in metres: the gap between their spots in formation, and how wide a walking animal steers around anyone standing in its way, you and your mount included. 0 = bodies touch and nobody steers.",
                new AcceptableValueRange<float>(0f, 5f)));
        // The formations file sits in the same folder as the plugin's config file.
        _filePath = Path.Combine(Path.GetDirectoryName(config.ConfigFilePath), FileName);
        if (!File.Exists(_filePath))
        {
            File.WriteAllText(_filePath, DefaultFile);
            Log.LogInfo("Formations file created at " + _filePath);
        }
        LoadFile();
    }

    /// Watch the formations file: recreate it when deleted, reload it when edited.
    public static void Update()
    {
        // Unscaled time keeps polling while the game is paused or time-scaled.
        if (Time.unscaledTime < _nextFilePoll) return;
        _nextFilePoll = Time.unscaledTime + FilePollSeconds;
        if (!File.Exists(_filePath))
        {
            File.WriteAllText(_filePath, DefaultFile);
            LoadFile();
            Log.LogInfo("Formations file recreated");
            return;
        }
        // _fileLastWrite is set only after a successful read, so a failed read is retried on the
        // next poll.
        if (File.GetLastWriteTimeUtc(_filePath) != _fileLastWrite) LoadFile();
    }

    private static void LoadFile()
    {
        string[] lines;
        try
        {
            lines = File.ReadAllLines(_filePath);
        }
        catch (IOException e)
        {
            // The old formations stay loaded, because nothing has been cleared yet.
            Log.LogWarning("Formations file not read yet: " + e.Message);
            return;
        }
        _fileLastWrite = File.GetLastWriteTimeUtc(_filePath);
        _custom.Clear();
        _warnedUnknown.Clear();
        // Stays null until a valid section header, so slot lines before any section, or under a
        // built-in name, are ignored.
        List<Slot> slots = null;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                string name = line.Substring(1, line.Length - 2).Trim();
                if (Formation.BuiltInNamed(name) != null)
                {
                    Log.LogWarning($"Formations file line {i + 1}: {name} is built in and cannot be redefined");
                    slots = null;
                }
                else
                {
                    slots = new List<Slot>();
                    // The formation holds this same list, so the slot lines that follow fill it in
                    // place.
                    _custom[name] = new CustomFormation(name, slots);
                }
                continue;
            }
            if (slots == null) continue;
            // The key before '=' is not read; only the order of lines sets slot order.
            int equals = line.IndexOf('=');
            if (equals < 0) continue;
            string[] parts = line.Substring(equals + 1).Split(',');
            SummonType kind = null;
            int first = 0;
            // Three parts mean the first is a kind name and the coordinates follow it.
            if (parts.Length == 3)
            {
                kind = Summons.Named(parts[0].Trim());
                if (kind == null)
                {
                    Log.LogWarning($"Formations file line {i + 1}: unknown kind {parts[0].Trim()}; use Bear, Boar, Moose or Wolf");
                    continue;
                }
                first = 1;
            }
            else if (parts.Length != 2)
            {
                Log.LogWarning($"Formations file line {i + 1}: expected 'right, forward' or 'Kind, right, forward'");
                continue;
            }
            // A bad number drops only that slot; the rest of the section still loads.
            if (!TryParseMetres(parts[first], out float right) || !TryParseMetres(parts[first + 1], out float forward))
                Log.LogWarning($"Formations file line {i + 1}: coordinates must be numbers in metres");
            else
                slots.Add(new Slot(right, forward, kind));
        }
        Log.LogInfo($"Formations file loaded: {_custom.Count} custom formation(s)");
    }

    /// <summary>
    /// Invariant culture reads "2.5" the same in every locale. NaN and infinities parse as floats
    /// but are refused here.
    /// </summary>
    private static bool TryParseMetres(string text, out float value) =>
        float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && !float.IsNaN(value) && !float.IsInfinity(value);

    private static Formation Named(string name)
    {
        Formation builtIn = Formation.BuiltInNamed(name);
        if (builtIn != null) return builtIn;
        if (_custom.TryGetValue(name, out CustomFormation custom)) return custom;
        // Still returns Leader, so a summon is never left without a formation.
        if (_warnedUnknown.Add(name)) Log.LogWarning("Unknown formation " + name + "; using Leader");
        return Formation.Leader;
    }

    /// The local player's own choice, published on the summon; anyone else's is
    /// read back from it.
    private static bool SpecFor(Summon summon, Player summoner, out Formation formation, out float distance)
    {
        ZDO zdo = summon.Zdo;
        if (summoner == Player.m_localPlayer)
        {
            formation = Named(Chosen.Value);
            distance = Distance.Value;
            // Example: Escort at distance 5 is written as "1;Escort;5", and 5.5 as "1;Escort;5.5".
            string spec = SpecVersion + ";" + formation.Name + ";" + distance.ToString("0.#", CultureInfo.InvariantCulture);
            // Only the owner of the summon's network object writes, and only when the text
            // differs, so an unchanged spec writes nothing.
            if (summon.View.IsOwner() && zdo.GetString(FormationKey, "") != spec) zdo.Set(FormationKey, spec);
            return true;
        }
        string[] parts = zdo.GetString(FormationKey, "").Split(';');
        // A missing spec or one with another SpecVersion returns false. TargetFor then gives null,
        // and the game's own follow runs.
        if (parts.Length != 3 || parts[0] != SpecVersion || !TryParseMetres(parts[2], out distance))
        {
            formation = null;
            distance = 0f;
            return false;
        }
        formation = Named(parts[1]);
        // A remote value is held to the same 3–20 m range the local config allows.
        distance = Mathf.Clamp(distance, 3f, 20f);
        return true;
    }

    private static Vector3? TargetFor(Summon summon, Player summoner)
    {
        if (!SpecFor(summon, summoner, out Formation formation, out float distance)) return null;
        string name = summoner.GetPlayerName();
        if (!_states.TryGetValue(name, out FollowState state))
        {
            // Created on first use; StillSince starts now, so settling can begin after
            // SettleAfterSeconds.
            state = new FollowState { LastPosition = summoner.transform.position, StillSince = Time.time };
            _states[name] = state;
        }
        // At most one refresh per RefreshSeconds for each owner, shared by all their summons;
        // calls in between read the cached targets.
        if (Time.time >= state.NextRefresh)
        {
            state.NextRefresh = Time.time + RefreshSeconds;
            Refresh(state, summoner, formation, distance);
        }
        // A summon with no assigned slot, such as a ridden one, gets null and falls back to the
        // game's follow.
        if (!state.Targets.TryGetValue(summon.Zdo.m_uid, out Vector3 target)) return null;
        return target;
    }

    private static void Refresh(FollowState state, Player summoner, Formation formation, float distance)
    {
        Vector3 position = summoner.transform.position;
        Vector3 forward = Flat(summoner.transform.forward);
        // Moves of 0.2 m or less count as standing still.
        if (Vector3.Distance(position, state.LastPosition) > 0.2f)
        {
            state.LastPosition = position;
            state.StillSince = Time.time;
        }
        // After a second without moving, origin and facing are frozen, so turning on the spot does
        // not swing the formation.
        if (!state.Settled && Time.time - state.StillSince >= SettleAfterSeconds)
        {
            state.Settled = true;
            state.AnchorPosition = position;
            state.AnchorForward = forward;
        }
        else if (state.Settled && Vector3.Distance(position, state.AnchorPosition) > distance + SettleBreakMargin)
        {
            // Example: at distance 5 the anchor lets go once the owner is more than 8 m from it.
            state.Settled = false;
        }
        Vector3 origin = state.Settled ? state.AnchorPosition : position;
        Vector3 facing = state.Settled ? state.AnchorForward : forward;

        // Followers of this owner that nobody is riding, oldest first.
        List<Summon> followers = new List<Summon>();
        string name = summoner.GetPlayerName();
        float widest = 0f;
        foreach (Summon summon in Summons.Standing())
        {
            // A summon with a user set on its object is being ridden and gets no slot.
            if (!summon.CalledBy(name) || summon.Zdo.GetLong(ZDOVars.s_user, 0L) != 0L) continue;
            followers.Add(summon);
            // The widest follower sets the spacing for everyone.
            widest = Mathf.Max(widest, summon.Character.GetRadius());
        }
        // Descending time since spawn puts the oldest first, so they take the first slots.
        followers.Sort((a, b) => Age(b).CompareTo(Age(a)));
        // Example: widest radius 1 and Buffer 1 give a 3 m gap.
        float gap = 2f * widest + Buffer.Value;
        // Cleared on each refresh, so a summon that left keeps no stale target.
        state.Targets.Clear();
        List<Slot> slots = formation.Layout(followers.Count, distance, gap);
        foreach (KeyValuePair<Summon, Slot> pair in Assign(followers, slots))
            state.Targets[pair.Key.Zdo.m_uid] = pair.Value.WorldPosition(origin, facing);
    }

    private static TimeSpan Age(Summon summon)
    {
        BaseAI ai = summon.Character.GetComponent<BaseAI>();
        // A summon without a BaseAI counts as newest.
        return ai != null ? ai.GetTimeSinceSpawned() : TimeSpan.Zero;
    }

    /// Reserved slots go to the first follower of their kind; the rest fill the
    /// open slots in order.
    private static List<KeyValuePair<Summon, Slot>> Assign(List<Summon> followers, List<Slot> slots)
    {
        // Reserved slots go to the earliest, which means oldest, remaining follower of their kind.
        // Example: Escort with two wolves and a boar gives the wolves Slot3 and Slot4, leaves the
        // Bear slots empty, and gives the boar Slot5. Followers beyond the open slots get no
        // target.
        List<KeyValuePair<Summon, Slot>> assigned = new List<KeyValuePair<Summon, Slot>>(followers.Count);
        List<Summon> left = new List<Summon>(followers);
        List<Slot> open = new List<Slot>();
        foreach (Slot slot in slots)
        {
            if (slot.Kind == null)
            {
                open.Add(slot);
                continue;
            }
            int index = left.FindIndex(s => s.Species == slot.Kind);
            if (index < 0) continue;
            assigned.Add(new KeyValuePair<Summon, Slot>(left[index], slot));
            left.RemoveAt(index);
        }
        for (int i = 0; i < left.Count && i < open.Count; i++)
            assigned.Add(new KeyValuePair<Summon, Slot>(left[i], open[i]));
        return assigned;
    }

    private static Vector3 Flat(Vector3 direction)
    {
        direction.y = 0f;
        // A zero or vertical direction becomes world forward rather than normalising to NaN.
        return direction.sqrMagnitude < 0.001f ? Vector3.forward : direction.normalized;
    }

    private sealed class FollowState
    {
        /// <summary>
        /// LastPosition and StillSince track when the owner stopped; the anchor fields hold the
        /// frozen origin while Settled.
        /// </summary>
        public Vector3 LastPosition;
        public float StillSince;
        public bool Settled;
        public Vector3 AnchorPosition;
        public Vector3 AnchorForward;
        public float NextRefresh;
        /// <summary>
        /// World targets by summon id, rebuilt by Refresh.
        /// </summary>
        public readonly Dictionary<ZDOID, Vector3> Targets = new Dictionary<ZDOID, Vector3>();
    }

    /// A summon following a player walks to its slot instead of straight at them.
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    private static class FollowPatch
    {
        /// <summary>
        /// A blocker this close to the path's centre line reuses the side passed last time.
        /// </summary>
        private const float UndecidedAcross = 0.5f;

        /// Which side each summon last passed an obstacle on, so it does not dither.
        private static readonly Dictionary<ZDOID, float> _passSide = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Returning true runs the game's Follow; false skips it. Harmony fills ___m_character from
        /// BaseAI's m_character field.
        /// </summary>
        private static bool Prefix(BaseAI __instance, GameObject go, float dt, Character ___m_character)
        {
            if (___m_character == null || go == null) return true;
            // Only summon species following a Player are handled; everything else follows as
            // usual.
            SummonType species = Summons.SpeciesOf(___m_character.gameObject.name);
            if (species == null) return true;
            Player player = go.GetComponent<Player>();
            if (player == null) return true;
            ZNetView view = ___m_character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return true;
            Summon summon = new Summon(___m_character, species, view);
            Vector3? target = TargetFor(summon, player);
            if (!target.HasValue) return true;

            Vector3 position = ___m_character.transform.position;
            // Standing in front of a walking player whose slot is not ahead: wait
            // rather than cut across their path.
            if (!player.IsAttached() && InFrontOf(player, position) && !AheadOf(player, target.Value))
            {
                // The owner is not attached, the summon stands within 5 m ahead of them, and its
                // slot is not ahead, so it holds still rather than crossing their path.
                __instance.StopMoving();
                return false;
            }
            // Horizontal distance only, so height differences do not keep a summon moving.
            float away = Utils.DistanceXZ(target.Value, position);
            if (away < DeadZone)
            {
                __instance.StopMoving();
                return false;
            }
            // A Buffer of 0 walks straight at the slot, as the config text promises.
            Vector3 step = Buffer.Value > 0f ? AroundOthers(summon, position, target.Value) : target.Value;
            MoveTo(__instance, dt, step, ArriveWithin, away > RunBeyond);
            return false;
        }

        private static bool InFrontOf(Player player, Vector3 point) =>
            Vector3.Distance(point, player.transform.position) < FreezeDistance && AheadOf(player, point);

        /// <summary>
        /// Both directions are flattened first, so height does not affect the cone test.
        /// </summary>
        private static bool AheadOf(Player player, Vector3 point) =>
            Vector3.Dot(Flat(player.transform.forward), Flat(point - player.transform.position)) > FreezeFacingDot;

        /// The nearest character in the way gets walked around, on the side the
        /// summon is already leaning to.
        private static Vector3 AroundOthers(Summon summon, Vector3 from, Vector3 target)
        {
            // Tracks the blocker whose near edge (along minus reach) comes first on the straight
            // path to the target.
            float length = Utils.DistanceXZ(target, from);
            if (length < 0.01f) return target;
            Vector3 forward = Flat(target - from);
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Character self = summon.Character;
            Character blocker = null;
            float nearest = length;
            float across = 0f;
            float clearance = 0f;
            foreach (Character other in Character.GetAllCharacters())
            {
                // Every living character counts, the owner and other summons included.
                if (other == self || other.IsDead()) continue;
                Vector3 offset = other.transform.position - from;
                offset.y = 0f;
                float along = Vector3.Dot(offset, forward);
                // Only characters between the summon and its target, measured along the path, can
                // block.
                if (along <= 0f || along >= length) continue;
                float side = Vector3.Dot(offset, right);
                float reach = self.GetRadius() + other.GetRadius() + Buffer.Value;
                // Example: radii 0.5 and 0.5 with Buffer 1 give reach 2. A character 4 m along and
                // 0.3 m to the side blocks, and its near edge is 2 m.
                if (Mathf.Abs(side) >= reach || along - reach >= nearest) continue;
                blocker = other;
                nearest = along - reach;
                across = side;
                clearance = reach;
            }
            if (blocker == null) return target;
            ZDOID id = summon.Zdo.m_uid;
            // A blocker on the right sends the summon left, and the reverse. Near the centre line
            // the stored side is kept so the summon does not dither.
            if (Mathf.Abs(across) >= UndecidedAcross || !_passSide.TryGetValue(id, out float pass))
                pass = across >= 0f ? -1f : 1f;
            _passSide[id] = pass;
            // The waypoint sits clearance metres beside the blocker. With the example above, that
            // is 2 m to its left.
            return blocker.transform.position + right * (pass * clearance);
        }
    }
}
