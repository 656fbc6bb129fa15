/*
 * Holds every setting of the mod as BepInEx ConfigEntry objects bound to one ConfigFile, with a
 * static Current pointing at the last instance Bind created. The private constructor binds each
 * entry with its section, key and default, plus an acceptable range or list for numbers and
 * choices. It then binds the summoning and ambush group, builds an AdaptationSettings snapshot
 * from six entries, rebuilds that snapshot whenever one of them changes, and finally drops file
 * entries that no property claimed. ApplyMoonOverrides and ApplyOutdoorMoonOverrides turn "Moon:N"
 * override strings into two caller-owned spawn-weight tables, one keyed by LethalLib level type
 * and one by raw moon name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using MahoragaLC.AI;
using LevelTypes = LethalLib.Modules.Levels.LevelTypes;

namespace MahoragaLC.Config;

/// <summary>
///     Every runtime tunable is declared here with Description + AcceptableValueRange so the
///     ConfigurationManager mod renders proper sliders/toggles.
/// </summary>
public sealed class MahoragaConfig
{
    /// <summary>
    /// Set only by Bind, so it stays null until Bind first runs, and each later Bind call replaces
    /// it with a new instance bound to the given file.
    /// </summary>
    public static MahoragaConfig Current { get; private set; }

    // ── Spawning ─────────────────────────────────────────────────────────────
    public ConfigEntry<bool> EnableMod { get; }

    /// <summary>
    /// With the default of 20 every moon gets the same interior weight; a value of 0 leaves a moon
    /// without interior spawns unless an entry in MoonRarityOverrides names it.
    /// </summary>
    public ConfigEntry<int> DefaultInteriorRarity { get; }

    /// <summary>
    /// Empty by default, so no moon is overridden; ApplyOverrideString reads the raw text each time
    /// it is called, so an edit counts the next time the spawn tables are built.
    /// </summary>
    public ConfigEntry<string> MoonRarityOverrides { get; }

    public ConfigEntry<bool> AllowOutdoorSpawn { get; }

    public ConfigEntry<int> OutdoorRarity { get; }

    /// <summary>
    /// ApplyOutdoorMoonOverrides applies this after MoonRarityOverrides has been written into the
    /// same tables, so a moon listed in both strings ends with the weight from this one.
    /// </summary>
    public ConfigEntry<string> OutdoorMoonRarityOverrides { get; }

    /// <summary>
    /// The range 1 to 10 comes from the AcceptableValueRange at its binding; BepInEx clamps a value
    /// read from the file into that range, so 0.5 in the file is read as 1.
    /// </summary>
    public ConfigEntry<float> PowerLevel { get; }

    /// <summary>
    /// Limits instances on one moon at the same time, from 1 to 5; OutdoorMaxCount keeps its own
    /// limit for the outdoor profile.
    /// </summary>
    public ConfigEntry<int> MaxCount { get; }

    public ConfigEntry<float> OutdoorPowerLevel { get; }

    public ConfigEntry<int> OutdoorMaxCount { get; }

    // ── Combat ───────────────────────────────────────────────────────────────
    public ConfigEntry<int> MaxHP { get; }

    public ConfigEntry<int> CleaveDamage { get; }

    public ConfigEntry<int> SlamDamage { get; }

    public ConfigEntry<bool> CanForceLockedDoors { get; }

    public ConfigEntry<float> PlayerKnockbackMultiplier { get; }

    /// <summary>
    /// Worked from the halving rule in its description with the default of 6: a hit's aggro weight
    /// falls to one half after 6 seconds, one quarter after 12 and one eighth after 18.
    /// </summary>
    public ConfigEntry<float> RetaliationHalfLifeSeconds { get; }

    public ConfigEntry<float> RetaliationSwitchLockoutSeconds { get; }

    public ConfigEntry<float> RegenDelaySeconds { get; }

    /// <summary>
    /// With the defaults of 0.01 and MaxHP 18, regeneration restores 0.18 HP per second, so an
    /// empty bar would refill in 100 seconds once RegenDelaySeconds has passed without damage.
    /// </summary>
    public ConfigEntry<float> RegenPercentPerSecond { get; }

    // ── Adaptation ────────────────────────────────────────────────────────────
    public ConfigEntry<int> HitsPerAdaptationStage { get; }

    /// <summary>
    /// Stage1Resistance, Stage2Resistance and AdaptedDamageResistance form one ladder; at the
    /// defaults a category is resisted by 40%, then 70%, then 95%, so a hit of 10 lands as 6, then
    /// 3, then 0.5.
    /// </summary>
    public ConfigEntry<float> Stage1Resistance { get; }

    public ConfigEntry<float> Stage2Resistance { get; }

    public ConfigEntry<float> AdaptedDamageResistance { get; }

    public ConfigEntry<float> AdaptationHealPercent { get; }

    /// <summary>
    /// Snapshot rebuilt as a whole by the constructor and by the SettingChanged handlers, which is
    /// why it has a private setter; code that kept an older reference keeps the older numbers.
    /// </summary>
    public AdaptationSettings Adaptation { get; private set; }

    // ── Enemy interaction, Old Birds & growth ────────────────────────────────
    public ConfigEntry<bool> VisibleToOtherEnemies { get; }

    public ConfigEntry<int> EnemyCleaveDamage { get; }

    public ConfigEntry<int> EnemySlamDamage { get; }

    public ConfigEntry<float> EnemyKnockbackMultiplier { get; }

    public ConfigEntry<float> EnemyGrudgeHalfLifeSeconds { get; }

    /// <summary>
    /// At the defaults a fallback engagement ends after 20 seconds, and the target is then ignored
    /// for the 30 seconds of DisengageCooldownSeconds.
    /// </summary>
    public ConfigEntry<float> EnemyEngageMaxSeconds { get; }

    public ConfigEntry<float> DisengageCooldownSeconds { get; }

    public ConfigEntry<bool> FightOldBirds { get; }

    /// <summary>
    /// Stored as plain text; the AcceptableValueList at its binding limits it to "WhenClose",
    /// "Always" and "PlayersFirst", and the default is the first of them.
    /// </summary>
    public ConfigEntry<string> OldBirdPriorityMode { get; }

    public ConfigEntry<float> OldBirdPriorityDistance { get; }

    public ConfigEntry<float> OldBirdSeekRange { get; }

    /// <summary>
    /// Declared as a float, so fractional values such as 7.5 are accepted within the range of 1 to
    /// 100.
    /// </summary>
    public ConfigEntry<float> OldBirdHitsToDestroy { get; }

    public ConfigEntry<float> OldBirdEngageMaxSeconds { get; }

    public ConfigEntry<int> OldBirdVolleyBaseCount { get; }

    public ConfigEntry<float> OldBirdKillWindowSeconds { get; }

    /// <summary>
    /// With the default of 0.3 and MaxHP 18, the floor sits at 5.4 HP.
    /// </summary>
    public ConfigEntry<float> OldBirdSoloHpFloorFraction { get; }

    /// <summary>
    /// Passed to CreateProgressive as its own value, separate from AdaptedDamageResistance, and
    /// hooked for snapshot rebuilds like the adaptation entries.
    /// </summary>
    public ConfigEntry<float> OldBirdMissileFullResistance { get; }

    public ConfigEntry<bool> GrowthEnabled { get; }

    public ConfigEntry<float> OldBirdHeightMultiplier { get; }

    /// <summary>
    /// With the defaults, the final size of 1.5 times an Old Bird's height is reached after six
    /// distinct impacts; a value of 1 reaches it on the first impact.
    /// </summary>
    public ConfigEntry<int> GrowthStepsToMatch { get; }

    /// <summary>
    /// Counted per step, so six steps at the default of about 2 seconds each add up to roughly 12
    /// seconds of growth animation in all.
    /// </summary>
    public ConfigEntry<float> GrowthTransitionSeconds { get; }

    // ── Movement ──────────────────────────────────────────────────────────────
    public ConfigEntry<float> PatrolSpeed { get; }

    public ConfigEntry<float> InvestigateSpeed { get; }

    /// <summary>
    /// At the defaults the three movement speeds rise from 3.2 to 4.5 to 6.2 m/s, going from patrol
    /// to investigation to chase.
    /// </summary>
    public ConfigEntry<float> ChaseSpeed { get; }

    public ConfigEntry<float> ChaseSpeedPerAdaptation { get; }

    // ── Music ─────────────────────────────────────────────────────────────────
    public ConfigEntry<bool> MusicEnabled { get; }

    public ConfigEntry<float> MusicMasterVolume { get; }

    public ConfigEntry<float> MusicOuterRange { get; }

    /// <summary>
    /// Pairs with MusicOuterRange: at the defaults the theme starts fading in at 35 m and is at
    /// full intensity from 16 m inward.
    /// </summary>
    public ConfigEntry<float> MusicInnerRange { get; }

    public ConfigEntry<bool> EnableWallMuffling { get; }

    public ConfigEntry<bool> UseCustomMusicOverride { get; }

    /// <summary>
    /// Private, so Bind is the only way to build an instance, and Current is updated for each one
    /// created.
    /// </summary>
    private MahoragaConfig(ConfigFile cfg)
    {
        // The section string passed to each Bind call decides where the entry appears in the file,
        // not the grouping of the properties above; FightOldBirds lives under "OldBird" and
        // VisibleToOtherEnemies under "EnemyInteraction".
        EnableMod = cfg.Bind("Spawning", "EnableMod", true,
            "Master toggle for registering Mahoraga in Lethal Company.");

        DefaultInteriorRarity = cfg.Bind("Spawning", "DefaultInteriorRarity", 20,
            new ConfigDescription("Default interior spawn weight across all vanilla and modded moons " +
                                  "(0 disables interior spawns unless overridden).",
                new AcceptableValueRange<int>(0, 100)));

        MoonRarityOverrides = cfg.Bind("Spawning", "MoonRarityOverrides", "",
            "Comma-separated per-moon spawn weight overrides. Examples: " +
            "\"Experimentation:10,Titan:35,Artifice:40\" or modded moon names like \"46 Infernis:25\".");

        AllowOutdoorSpawn = cfg.Bind("Spawning", "AllowOutdoorSpawn", true,
            "If true, registers the dedicated outdoor spawn profile (MahoragaEnemyType_Outside) " +
            "across all vanilla and modded moons.");

        OutdoorRarity = cfg.Bind("Spawning", "OutdoorRarity", 14,
            new ConfigDescription("Default outdoor spawn weight used when AllowOutdoorSpawn is enabled " +
                                  "(0 disables outdoor spawns unless overridden).",
                new AcceptableValueRange<int>(0, 100)));

        OutdoorMoonRarityOverrides = cfg.Bind("Spawning", "OutdoorMoonRarityOverrides", "",
            "Optional comma-separated per-moon outdoor spawn weight overrides (layered on top of " +
            "MoonRarityOverrides). Examples: \"Artifice:35,Experimentation:0\".");

        PowerLevel = cfg.Bind("Spawning", "PowerLevel", 3.0f,
            new ConfigDescription("Indoor moon enemy power budget consumed by each spawned Mahoraga.",
                new AcceptableValueRange<float>(1f, 10f)));

        MaxCount = cfg.Bind("Spawning", "MaxCount", 1,
            new ConfigDescription("Maximum concurrent indoor Mahoraga instances allowed on a moon.",
                new AcceptableValueRange<int>(1, 5)));

        OutdoorPowerLevel = cfg.Bind("Spawning", "OutdoorPowerLevel", 3.0f,
            new ConfigDescription("Outdoor moon enemy power budget consumed by each outdoor Mahoraga.",
                new AcceptableValueRange<float>(1f, 10f)));

        OutdoorMaxCount = cfg.Bind("Spawning", "OutdoorMaxCount", 1,
            new ConfigDescription("Maximum concurrent outdoor Mahoraga instances allowed on a moon.",
                new AcceptableValueRange<int>(1, 5)));

        MaxHP = cfg.Bind("Combat", "MaxHP", 18,
            new ConfigDescription("Base HP of Mahoraga in Lethal Company hit-force units (Shovel=1, Shotgun=2-5, Landmine=6).",
                new AcceptableValueRange<int>(6, 100)));

        CleaveDamage = cfg.Bind("Combat", "CleaveDamage", 55,
            new ConfigDescription("Player HP damage dealt by Mahoraga's Sword Cleave attack.",
                new AcceptableValueRange<int>(10, 100)));

        SlamDamage = cfg.Bind("Combat", "SlamDamage", 65,
            new ConfigDescription("Player HP damage dealt by Mahoraga's 360-degree Divergent Slam attack.",
                new AcceptableValueRange<int>(10, 100)));

        CanForceLockedDoors = cfg.Bind("Combat", "CanForceLockedDoors", true,
            "If true, Mahoraga forces key-locked interior DoorLock doors open after 2.2 seconds of pounding.");

        PlayerKnockbackMultiplier = cfg.Bind("Combat", "PlayerKnockbackMultiplier", 1.0f,
            new ConfigDescription("Scales the shove players receive from Sword Cleave / Divergent Slam (0 disables knockback).",
                new AcceptableValueRange<float>(0f, 3f)));

        RetaliationHalfLifeSeconds = cfg.Bind("Combat", "RetaliationHalfLifeSeconds", 6f,
            new ConfigDescription("How long a player who hurts Mahoraga stays its priority target (aggro weight halves every this many seconds).",
                new AcceptableValueRange<float>(2f, 30f)));

        RetaliationSwitchLockoutSeconds = cfg.Bind("Combat", "RetaliationSwitchLockoutSeconds", 2.5f,
            new ConfigDescription("Minimum time between two retaliation target switches (anti-oscillation hysteresis).",
                new AcceptableValueRange<float>(0.5f, 10f)));

        RegenDelaySeconds = cfg.Bind("Combat", "RegenDelaySeconds", 8f,
            new ConfigDescription("Seconds without taking damage before Mahoraga starts regenerating slowly.",
                new AcceptableValueRange<float>(1f, 60f)));

        RegenPercentPerSecond = cfg.Bind("Combat", "RegenPercentPerSecond", 0.01f,
            new ConfigDescription("Out-of-combat regeneration as a fraction of MaxHP per second (0.01 = 1%/s, 0 disables).",
                new AcceptableValueRange<float>(0f, 0.1f)));

        HitsPerAdaptationStage = cfg.Bind("Adaptation", "HitsPerAdaptationStage", 1,
            new ConfigDescription("Exposures of one damage/stun category needed to turn the Wheel one stage. " +
                                  "There are 3 stages: the 3rd completes the adaptation (heal + category blocked).",
                new AcceptableValueRange<int>(1, 5)));

        Stage1Resistance = cfg.Bind("Adaptation", "Stage1Resistance", 0.4f,
            new ConfigDescription("Resistance to a category after its 1st Wheel turn (0.40 = 40% less damage / stun time). " +
                                  "The turn itself is a quick click and does not stop Mahoraga.",
                new AcceptableValueRange<float>(0f, 0.9f)));

        Stage2Resistance = cfg.Bind("Adaptation", "Stage2Resistance", 0.7f,
            new ConfigDescription("Resistance to a category after its 2nd Wheel turn. Raised to at least Stage1Resistance.",
                new AcceptableValueRange<float>(0f, 0.95f)));

        AdaptedDamageResistance = cfg.Bind("Adaptation", "AdaptedDamageResistance", 0.95f,
            new ConfigDescription("Resistance once a category is fully adapted (0.95 = 95% resistance, 1.00 = full immunity). " +
                                  "Raised to at least Stage2Resistance.",
                new AcceptableValueRange<float>(0.5f, 1f)));

        AdaptationHealPercent = cfg.Bind("Adaptation", "AdaptationHealPercent", 0.2f,
            new ConfigDescription("Fraction of MaxHP regenerated when a category reaches FULL adaptation (intermediate Wheel turns do not heal).",
                new AcceptableValueRange<float>(0f, 0.5f)));

        // ── Old Birds ────────────────────────────────────────────────────────────
        FightOldBirds = cfg.Bind("OldBird", "FightOldBirds", true,
            "If true, Mahoraga hunts living Old Birds (RadMechAI) in its own area (outside/inside) even " +
            "if they never attacked first, and can destroy them.");

        OldBirdPriorityMode = cfg.Bind("OldBird", "OldBirdPriorityMode", "WhenClose",
            new ConfigDescription("Who comes first when both an Old Bird and players are around. " +
                                  "WhenClose = the Old Bird wins while it is within OldBirdPriorityDistance or attacking; " +
                                  "Always = Old Birds first (except players who hurt Mahoraga); " +
                                  "PlayersFirst = only when no player is in sight.",
                new AcceptableValueList<string>("WhenClose", "Always", "PlayersFirst")));

        OldBirdPriorityDistance = cfg.Bind("OldBird", "OldBirdPriorityDistance", 20f,
            new ConfigDescription("Fighting distance (meters) inside which an Old Bird outranks players in WhenClose mode.",
                new AcceptableValueRange<float>(5f, 80f)));

        OldBirdSeekRange = cfg.Bind("OldBird", "OldBirdSeekRange", 250f,
            new ConfigDescription("Maximum distance (meters) at which Mahoraga goes looking for a living Old Bird in its domain.",
                new AcceptableValueRange<float>(10f, 500f)));

        OldBirdHitsToDestroy = cfg.Bind("OldBird", "OldBirdHitsToDestroy", 8f,
            new ConfigDescription("Cleave hits needed to destroy an Old Bird at Mahoraga's base size (a Slam counts double). " +
                                  "A grown Mahoraga hits proportionally harder, so it needs fewer.",
                new AcceptableValueRange<float>(1f, 100f)));

        OldBirdEngageMaxSeconds = cfg.Bind("OldBird", "OldBirdEngageMaxSeconds", 120f,
            new ConfigDescription("Hard cap for one hunt against a single Old Bird before Mahoraga gives up (see DisengageCooldownSeconds).",
                new AcceptableValueRange<float>(10f, 300f)));

        OldBirdVolleyBaseCount = cfg.Bind("OldBird", "OldBirdVolleyBaseCount", 3,
            new ConfigDescription("Base number of distinct Old Birds needed to bypass the HP floor within the volley window. " +
                                  "One extra per missile adaptation stage at the start of the volley.",
                new AcceptableValueRange<int>(1, 10)));

        OldBirdKillWindowSeconds = cfg.Bind("OldBird", "OldBirdKillWindowSeconds", 6f,
            new ConfigDescription("Sliding window used to count how many different Old Birds are attacking Mahoraga at the same time.",
                new AcceptableValueRange<float>(1f, 30f)));

        OldBirdSoloHpFloorFraction = cfg.Bind("OldBird", "OldBirdSoloHpFloorFraction", 0.3f,
            new ConfigDescription("Fraction of MaxHP that Old Bird missiles cannot take Mahoraga below until enough Old Birds attack together.",
                new AcceptableValueRange<float>(0.05f, 0.9f)));

        OldBirdMissileFullResistance = cfg.Bind("OldBird", "OldBirdMissileFullResistance", 0.9f,
            new ConfigDescription("Resistance to Old Bird missiles once that category is fully adapted " +
                                  "(kept below 1.0 so a big flock can still wear it down).",
                new AcceptableValueRange<float>(0.5f, 1f)));

        GrowthEnabled = cfg.Bind("Growth", "GrowthEnabled", true,
            "If true, Mahoraga grows (outdoors only) every time an Old Bird hurts it, toward OldBirdHeightMultiplier times the Old Bird's height.");

        OldBirdHeightMultiplier = cfg.Bind("Growth", "OldBirdHeightMultiplier", 1.5f,
            new ConfigDescription("Final height relative to an Old Bird after enough distinct missile impacts (default 1.5).",
                new AcceptableValueRange<float>(1f, 2f)));

        GrowthStepsToMatch = cfg.Bind("Growth", "GrowthStepsToMatch", 6,
            new ConfigDescription("Distinct Old Bird impacts needed to reach the final size.",
                new AcceptableValueRange<int>(1, 20)));

        GrowthTransitionSeconds = cfg.Bind("Growth", "GrowthTransitionSeconds", 2f,
            new ConfigDescription("Approximate seconds each growth step takes to animate.",
                new AcceptableValueRange<float>(0.2f, 10f)));

        VisibleToOtherEnemies = cfg.Bind("EnemyInteraction", "VisibleToOtherEnemies", true,
            "If true, other enemies that watch for threats (Old Birds, Baboon Hawks, Giant Kiwis...) can " +
            "detect Mahoraga and react to it. Takes effect for new sightings immediately.");

        EnemyCleaveDamage = cfg.Bind("EnemyInteraction", "EnemyCleaveDamage", 6,
            new ConfigDescription("Hit force dealt to an enemy by Sword Cleave (same units as a Shovel = 1, Shotgun = 2-5, Landmine = 6 against enemy HP).",
                new AcceptableValueRange<int>(1, 50)));

        EnemySlamDamage = cfg.Bind("EnemyInteraction", "EnemySlamDamage", 10,
            new ConfigDescription("Hit force dealt to an enemy by the Divergent Slam.",
                new AcceptableValueRange<int>(1, 50)));

        EnemyKnockbackMultiplier = cfg.Bind("EnemyInteraction", "EnemyKnockbackMultiplier", 1.0f,
            new ConfigDescription("Scales the shove enemies receive from Mahoraga's attacks (0 disables; giants are always pushed much less).",
                new AcceptableValueRange<float>(0f, 3f)));

        EnemyGrudgeHalfLifeSeconds = cfg.Bind("EnemyInteraction", "EnemyGrudgeHalfLifeSeconds", 5f,
            new ConfigDescription("How long an Old Bird that hurt Mahoraga stays a priority retaliation target (aggro weight halves every this many seconds).",
                new AcceptableValueRange<float>(1f, 30f)));

        EnemyEngageMaxSeconds = cfg.Bind("EnemyInteraction", "EnemyEngageMaxSeconds", 20f,
            new ConfigDescription("Fallback engagement cap in seconds; afterwards Mahoraga disengages for DisengageCooldownSeconds.",
                new AcceptableValueRange<float>(5f, 120f)));

        DisengageCooldownSeconds = cfg.Bind("EnemyInteraction", "DisengageCooldownSeconds", 30f,
            new ConfigDescription("After giving up on an Old Bird (timeout or unreachable) it is ignored for this long.",
                new AcceptableValueRange<float>(5f, 300f)));

        PatrolSpeed = cfg.Bind("Movement", "PatrolSpeed", 3.2f,
            new ConfigDescription("Movement speed (m/s) while patrolling.",
                new AcceptableValueRange<float>(1f, 10f)));

        InvestigateSpeed = cfg.Bind("Movement", "InvestigateSpeed", 4.5f,
            new ConfigDescription("Movement speed (m/s) while investigating noises or last-known positions.",
                new AcceptableValueRange<float>(1f, 12f)));

        ChaseSpeed = cfg.Bind("Movement", "ChaseSpeed", 6.2f,
            new ConfigDescription("Base chase speed (m/s) before adaptation escalation.",
                new AcceptableValueRange<float>(2f, 14f)));

        ChaseSpeedPerAdaptation = cfg.Bind("Movement", "ChaseSpeedPerAdaptation", 0.35f,
            new ConfigDescription("Additional chase speed (m/s) gained per completed adaptation (capped at 4 stacks).",
                new AcceptableValueRange<float>(0f, 1.5f)));

        MusicEnabled = cfg.Bind("Audio", "MusicEnabled", true,
            "Enable dynamic proximity and encounter music when Mahoraga is nearby.");

        MusicMasterVolume = cfg.Bind("Audio", "MusicMasterVolume", 0.75f,
            new ConfigDescription("Peak volume multiplier for Mahoraga's proximity music.",
                new AcceptableValueRange<float>(0f, 1f)));

        MusicOuterRange = cfg.Bind("Audio", "MusicOuterRange", 35f,
            new ConfigDescription("Distance (meters) at which Mahoraga's theme begins fading in.",
                new AcceptableValueRange<float>(10f, 80f)));

        MusicInnerRange = cfg.Bind("Audio", "MusicInnerRange", 16f,
            new ConfigDescription("Distance (meters) at which Mahoraga's theme reaches full intensity.",
                new AcceptableValueRange<float>(5f, 40f)));

        EnableWallMuffling = cfg.Bind("Audio", "EnableWallMuffling", true,
            "Apply AudioLowPassFilter occlusion when facility walls block line of sight to Mahoraga.");

        UseCustomMusicOverride = cfg.Bind("Audio", "UseCustomMusicOverride", false,
            "If true, loads the first .ogg, .wav, or .mp3 audio file placed in the CustomMusic/ folder " +
            "beside Tallera.MahoragaLC.dll instead of the bundled theme.");

        // The summoning and ambush entries are bound in a separate method, so those properties
        // need private setters: a get-only auto-property can be assigned only inside a
        // constructor.
        BindSummonAndHunt(cfg);

        // Built only after every entry is bound, because BuildAdaptationSettings reads the Value
        // of six entries, including OldBirdMissileFullResistance from the OldBird section.
        Adaptation = BuildAdaptationSettings();

        // Each of the six inputs to the snapshot rebuilds it when changed at runtime, so
        // Adaptation follows live edits; no other entry is hooked here.
        HitsPerAdaptationStage.SettingChanged += (_, _) => Adaptation = BuildAdaptationSettings();
        Stage1Resistance.SettingChanged += (_, _) => Adaptation = BuildAdaptationSettings();
        Stage2Resistance.SettingChanged += (_, _) => Adaptation = BuildAdaptationSettings();
        AdaptedDamageResistance.SettingChanged += (_, _) => Adaptation = BuildAdaptationSettings();
        AdaptationHealPercent.SettingChanged += (_, _) => Adaptation = BuildAdaptationSettings();
        OldBirdMissileFullResistance.SettingChanged += (_, _) => Adaptation = BuildAdaptationSettings();

        // Runs last, after every Bind including those in BindSummonAndHunt, so an entry still in
        // the orphan table is one no property claimed. Clearing it earlier would also discard
        // stored values that a later Bind would have picked up from that table.
        ClearOrphanedEntries(cfg);
    }

    /// <summary>
    /// Passes the current values in a fixed order: hits per stage, the three resistance levels, the
    /// heal fraction and the missile resistance. No clamping between the resistances is done here;
    /// the raw values go straight to CreateProgressive.
    /// </summary>
    private AdaptationSettings BuildAdaptationSettings()
    {
        return AdaptationSettings.CreateProgressive(
            HitsPerAdaptationStage.Value,
            Stage1Resistance.Value,
            Stage2Resistance.Value,
            AdaptedDamageResistance.Value,
            AdaptationHealPercent.Value,
            OldBirdMissileFullResistance.Value);
    }

    /// <summary>
    /// Creates a new instance, which binds every entry to cfg, and stores it in Current before
    /// returning it, so callers can use either the return value or Current.
    /// </summary>
    public static MahoragaConfig Bind(ConfigFile cfg)
    {
        Current = new MahoragaConfig(cfg);
        return Current;
    }

    /// <summary>
    ///     Merges per-moon overrides ("Moon:N" entries) into the resolved spawn tables.
    ///     Names that match a vanilla level go into the LevelTypes table; everything else stays a custom
    ///     moon name so modded levels resolve at startup.
    /// </summary>
    public void ApplyMoonOverrides(
        Dictionary<LevelTypes, int> levelRarities,
        Dictionary<string, int> customLevelRarities)
    {
        // Only the shared string is applied here. Entries already in the two tables stay unless
        // the string names the same moon, in which case the parsed weight replaces them.
        ApplyOverrideString(MoonRarityOverrides.Value, levelRarities, customLevelRarities);
    }

    /// <summary>
    /// The outdoor tables receive the shared overrides first and the outdoor ones second, so the
    /// outdoor weight wins for the same moon. With "Titan:35" in MoonRarityOverrides and "Titan:0"
    /// in OutdoorMoonRarityOverrides, Titan ends with 0 outdoors.
    /// </summary>
    public void ApplyOutdoorMoonOverrides(
        Dictionary<LevelTypes, int> levelRarities,
        Dictionary<string, int> customLevelRarities)
    {
        ApplyOverrideString(MoonRarityOverrides.Value, levelRarities, customLevelRarities);

        // A blank or whitespace-only outdoor string is skipped, leaving the shared overrides as
        // the final result.
        if (!string.IsNullOrWhiteSpace(OutdoorMoonRarityOverrides.Value))
        {
            ApplyOverrideString(OutdoorMoonRarityOverrides.Value, levelRarities, customLevelRarities);
        }
    }

    /// <summary>
    /// Writes each parsed pair into one of the two tables with the indexer, which adds a new moon
    /// or overwrites an existing weight. Nothing is removed, so moons the string does not mention
    /// keep whatever the caller put there.
    /// </summary>
    private static void ApplyOverrideString(
        string rawOverrides,
        Dictionary<LevelTypes, int> levelRarities,
        Dictionary<string, int> customLevelRarities)
    {
        // Splitting and checking the raw text is left to MoonRarityParser; this method only walks
        // the name-to-weight dictionary it returns.
        Dictionary<string, int> parsed = MoonRarityParser.Parse(rawOverrides);

        foreach (KeyValuePair<string, int> kvp in parsed)
        {
            if (TryResolveVanillaLevelType(kvp.Key, out LevelTypes levelType))
            {
                levelRarities[levelType] = kvp.Value;
            }
            else
            {
                // The key is stored exactly as the parser returned it; the trimming in
                // TryResolveVanillaLevelType only affects the enum lookup.
                customLevelRarities[kvp.Key] = kvp.Value;
            }
        }
    }

    /// <summary>
    /// Tries two case-insensitive enum parses: the name as given, then the name with "Level"
    /// appended. If the enum names a moon TitanLevel, "Titan" fails the first parse and matches the
    /// second, while "46 Infernis" fails both and goes to the custom table.
    /// </summary>
    private static bool TryResolveVanillaLevelType(string moonName, out LevelTypes levelType)
    {
        string trimmed = moonName.Trim();

        if (Enum.TryParse(trimmed, true, out levelType))
        {
            return true;
        }

        // A name that already ends in "Level" and failed the first parse is not retried, so a
        // second attempt such as "FooLevelLevel" never happens.
        if (!trimmed.EndsWith("Level", StringComparison.OrdinalIgnoreCase) &&
            Enum.TryParse($"{trimmed}Level", true, out levelType))
        {
            return true;
        }

        // Reset to LevelTypes.None on failure; the caller ignores the value in that case and
        // writes to the custom table instead.
        levelType = LevelTypes.None;
        return false;
    }

    /// <summary>
    ///     BepInEx keeps old entries that are no longer found in code as "orphaned". Drop them on load
    ///     and persist the cleanup.
    /// </summary>
    private static void ClearOrphanedEntries(ConfigFile cfg)
    {
        // Any exception from the reflection, the clear or the save is caught and ignored below, so
        // a failure here never stops the constructor.
        try
        {
            // Looks up BepInEx's non-public OrphanedEntries property by reflection. If the
            // property is missing, prop is null and the pattern test below fails, so nothing
            // changes.
            var prop = cfg.GetType().GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // The pattern also fails when the value is not a Dictionary<ConfigDefinition, string>,
            // and an empty table is left alone.
            if (prop?.GetValue(cfg, null) is Dictionary<ConfigDefinition, string> orphans && orphans.Count > 0)
            {
                orphans.Clear();
                // Saving happens only when at least one orphan was removed, so a file without
                // leftovers is not rewritten on each load.
                cfg.Save();
            }
        }
        catch
        {
            // Never fatal — the leftover entries are harmless.
        }
    }

    // ── Summoning & Shadow Ambush ────────────────────────────────────────────
    public ConfigEntry<bool> EnableSummonSequence { get; private set; }

    /// <summary>
    /// Like the other summoning and ambush entries, this is assigned in BindSummonAndHunt rather
    /// than in the constructor body, so it stays null until that method has run.
    /// </summary>
    public ConfigEntry<float> SummonDuration { get; private set; }

    public ConfigEntry<bool> SummonCameraShake { get; private set; }

    public ConfigEntry<bool> EnableShadowAmbush { get; private set; }

    public ConfigEntry<float> ShadowAmbushMinTime { get; private set; }

    public ConfigEntry<float> ShadowAmbushLostSightDelay { get; private set; }

    public ConfigEntry<float> ShadowAmbushCooldown { get; private set; }

    public ConfigEntry<float> ShadowAmbushSubmergeDuration { get; private set; }

    /// <summary>
    /// Called from the constructor before the Adaptation snapshot is built and before
    /// ClearOrphanedEntries, so these keys are claimed from the orphan table before it is cleared.
    /// </summary>
    private void BindSummonAndHunt(ConfigFile cfg)
    {
        EnableSummonSequence = cfg.Bind("Summoning", "EnableSummonSequence", true,
            "If true, Mahoraga is summoned from a pool of black shadow (Ten Shadows style) every time it " +
            "spawns: he is invulnerable and motionless while he rises, the Dharma wheel turns one spoke " +
            "(+45 deg) and he roars. If false he appears instantly.");

        SummonDuration = cfg.Bind("Summoning", "SummonDuration", 4.8f,
            new ConfigDescription("Total length in seconds of the summoning sequence (shadow pool, rise, " +
                                  "wheel turn, roar, dissolve). The animation and effects stretch to fit.",
                new AcceptableValueRange<float>(3f, 10f)));

        SummonCameraShake = cfg.Bind("Summoning", "SummonCameraShake", true,
            "Shake the camera of nearby players during the emergence boom and the roar of the summoning.");

        EnableShadowAmbush = cfg.Bind("ShadowAmbush", "EnableShadowAmbush", true,
            "If true, late in the day Mahoraga can dive into a shadow pool and re-emerge at a recent " +
            "reachable sound once it has lost contact and there are no Old Birds in range.");

        // Using the scale in its description, 0.0 is 6 AM and 1.0 is midnight, eighteen hours
        // apart. The default of 0.62 is about 11.2 hours after 6 AM, near 5:10 PM, and the cap of
        // 0.95 is about 11:06 PM.
        ShadowAmbushMinTime = cfg.Bind("ShadowAmbush", "ShadowAmbushMinTime", 0.62f,
            new ConfigDescription("Minimum normalized TimeOfDay (0.0 = 6 AM, 1.0 = midnight; 0.62 = late " +
                                  "afternoon) before Mahoraga can trigger a Shadow Ambush.",
                new AcceptableValueRange<float>(0f, 0.95f)));

        ShadowAmbushLostSightDelay = cfg.Bind("ShadowAmbush", "ShadowAmbushLostSightDelay", 12f,
            new ConfigDescription("Seconds since contact with a player before Mahoraga considers diving " +
                                  "into the shadows for an ambush.",
                new AcceptableValueRange<float>(2f, 120f)));

        // At the defaults a dive can follow the previous one no sooner than 45 seconds later, far
        // longer than the 2.6 seconds of the submerge animation bound below.
        ShadowAmbushCooldown = cfg.Bind("ShadowAmbush", "ShadowAmbushCooldown", 45f,
            new ConfigDescription("Minimum seconds between two Shadow Ambush dives.",
                new AcceptableValueRange<float>(10f, 300f)));

        ShadowAmbushSubmergeDuration = cfg.Bind("ShadowAmbush", "ShadowAmbushSubmergeDuration", 2.6f,
            new ConfigDescription("Duration in seconds of the downward shadow-dive animation before " +
                                  "emerging at the recorded sound.",
                new AcceptableValueRange<float>(1f, 6f)));
    }
}
