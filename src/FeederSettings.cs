/*
 * Declares the configuration entries read by feeding decisions, storage, crafting cost and the
 * custom model. Bind attaches them to the BepInEx config file in numbered sections. Every property
 * is null until Bind runs, so Bind must be called before any feeder update or hover text reads a
 * value. Callers read .Value at each use, so a changed value applies the next time it is read.
 */
using BepInEx.Configuration;

namespace FreyjasFeeder;

public static class FeederSettings
{
    /// <summary>
    /// Checked first in Update, UpdateGlobalChests and the hover text, so turning it off stops both
    /// scanning and the status line.
    /// </summary>
    public static ConfigEntry<bool> Enabled { get; private set; } = null!;
    /// <summary>
    /// One radius serves the creature search, the nearby-chest search and the status text.
    /// </summary>
    public static ConfigEntry<float> FeedRange { get; private set; } = null!;
    /// <summary>
    /// Resets both each feeder's own timer and the shared global-chest timer.
    /// </summary>
    public static ConfigEntry<float> FeedInterval { get; private set; } = null!;
    /// <summary>
    /// Counts successful feeds per feeder or chest per scan, not creatures examined.
    /// </summary>
    public static ConfigEntry<int> MaxFeedsPerCycle { get; private set; } = null!;

    public static ConfigEntry<bool> FeedTamed { get; private set; } = null!;
    /// <summary>
    /// Also makes injured pets count as hungry in the status summary.
    /// </summary>
    public static ConfigEntry<bool> HealInjuredPets { get; private set; } = null!;
    /// <summary>
    /// An upper bound per feed; ApplyFeed caps it at the pet's missing health.
    /// </summary>
    public static ConfigEntry<float> HealAmount { get; private set; } = null!;
    /// <summary>
    /// Measured in Time.time seconds per creature instance. The clock starts only when a heal
    /// restores health.
    /// </summary>
    public static ConfigEntry<float> HealCooldown { get; private set; } = null!;
    public static ConfigEntry<bool> PreventOvercrowding { get; private set; } = null!;
    /// <summary>
    /// The fed creature is included in its own count, and the check is count &gt;= limit. With 10,
    /// nine others plus the creature itself already block feeding.
    /// </summary>
    public static ConfigEntry<int> MaxCreaturesLimit { get; private set; } = null!;

    public static ConfigEntry<bool> FeedUntamed { get; private set; } = null!;
    /// <summary>
    /// Compared against MonsterAI.IsAlerted before each untamed feed.
    /// </summary>
    public static ConfigEntry<bool> FeedUntamedWhenAlerted { get; private set; } = null!;
    /// <summary>
    /// Applied on every feed of an untamed creature by turning off its day-despawn and event flags.
    /// </summary>
    public static ConfigEntry<bool> PreventNightDespawn { get; private set; } = null!;
    /// <summary>
    /// The lower bound of 1 keeps the bonus of 3 × (multiplier − 1) seconds from going negative. At
    /// 5, each feed removes 12 seconds of taming time.
    /// </summary>
    public static ConfigEntry<float> TamingSpeedMultiplier { get; private set; } = null!;

    public static ConfigEntry<int> ContainerWidth { get; private set; } = null!;
    public static ConfigEntry<int> ContainerHeight { get; private set; } = null!;
    /// <summary>
    /// Read only by feeders, after their own inventory has no match; global chests draw only from
    /// themselves.
    /// </summary>
    public static ConfigEntry<bool> PullFromNearbyChests { get; private set; } = null!;
    /// <summary>
    /// When false, UpdateGlobalChests returns before touching its timer.
    /// </summary>
    public static ConfigEntry<bool> EnableAnyChestFeeding { get; private set; } = null!;

    public static ConfigEntry<int> WoodCost { get; private set; } = null!;
    public static ConfigEntry<int> FineWoodCost { get; private set; } = null!;
    public static ConfigEntry<int> BronzeCost { get; private set; } = null!;
    public static ConfigEntry<int> DandelionCost { get; private set; } = null!;

    public static ConfigEntry<string> ModelFile { get; private set; } = null!;
    public static ConfigEntry<float> ModelScale { get; private set; } = null!;
    public static ConfigEntry<float> ModelRotationY { get; private set; } = null!;
    public static ConfigEntry<float> ModelOffsetX { get; private set; } = null!;
    public static ConfigEntry<float> ModelOffsetY { get; private set; } = null!;
    public static ConfigEntry<float> ModelOffsetZ { get; private set; } = null!;

    /// <summary>
    /// Reassigns every property. Entries built with a ConfigDescription and AcceptableValueRange
    /// are held to that range, while the plain-string overloads accept any value.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        Enabled = config.Bind(
            "1 - General",
            "Enabled",
            true,
            "Master toggle for Freyja's Feeder mod.");

        FeedRange = config.Bind(
            "1 - General",
            "FeedRange",
            15.0f,
            new ConfigDescription(
                "Radius in meters around the feeder to detect hungry animals.",
                new AcceptableValueRange<float>(3f, 50f)));

        // The lower bound of 1 second keeps a scan from running more than once a second per
        // feeder.
        FeedInterval = config.Bind(
            "1 - General",
            "FeedInterval",
            5.0f,
            new ConfigDescription(
                "How often (in seconds) the feeder scans for hungry animals.",
                new AcceptableValueRange<float>(1f, 60f)));

        // With the default 4, a crowded pen is worked through over several scans.
        MaxFeedsPerCycle = config.Bind(
            "1 - General",
            "MaxFeedsPerCycle",
            4,
            new ConfigDescription(
                "Maximum number of animals fed in a single scan cycle.",
                new AcceptableValueRange<int>(1, 20)));

        FeedTamed = config.Bind(
            "2 - Tamed Pets",
            "FeedTamed",
            true,
            "Automatically feed nearby tamed pets when hungry, keeping them happy and ready for breeding.");

        HealInjuredPets = config.Bind(
            "2 - Tamed Pets",
            "HealInjuredPets",
            true,
            "Feed injured tamed pets to restore their health, even if they are not yet fully hungry.");

        HealAmount = config.Bind(
            "2 - Tamed Pets",
            "HealAmount",
            25.0f,
            new ConfigDescription(
                "Health points restored to an injured pet upon eating.",
                new AcceptableValueRange<float>(1f, 200f)));

        HealCooldown = config.Bind(
            "2 - Tamed Pets",
            "HealCooldown",
            20.0f,
            new ConfigDescription(
                "Minimum seconds between healing feeds for the same pet to prevent rapid food waste.",
                new AcceptableValueRange<float>(5f, 300f)));

        PreventOvercrowding = config.Bind(
            "2 - Tamed Pets",
            "PreventOvercrowding",
            false,
            "If true, stops feeding tamed animals when the nearby population of that species reaches MaxCreaturesLimit.");

        // The minimum of 2 means at least a pair of the same creature can always be fed.
        MaxCreaturesLimit = config.Bind(
            "2 - Tamed Pets",
            "MaxCreaturesLimit",
            10,
            new ConfigDescription(
                "Population limit for PreventOvercrowding check.",
                new AcceptableValueRange<int>(2, 50)));

        FeedUntamed = config.Bind(
            "3 - Taming Untamed",
            "FeedUntamed",
            true,
            "Automatically feed untamed wild beasts (boars, wolves, lox, asksvin) to tame them.");

        FeedUntamedWhenAlerted = config.Bind(
            "3 - Taming Untamed",
            "FeedUntamedWhenAlerted",
            false,
            "If true, feeds untamed beasts even while alerted/frightened. If false, respects vanilla behavior where animals must calm down first.");

        PreventNightDespawn = config.Bind(
            "3 - Taming Untamed",
            "PreventNightDespawn",
            true,
            "Prevent night-spawned creatures (e.g. 2-star wolves) from despawning during the day once they have eaten from the feeder.");

        TamingSpeedMultiplier = config.Bind(
            "3 - Taming Untamed",
            "TamingSpeedMultiplier",
            1.0f,
            new ConfigDescription(
                "Multiplier for taming progression speed while within range of Freyja's Feeder (1.0 = vanilla).",
                new AcceptableValueRange<float>(1f, 5f)));

        ContainerWidth = config.Bind(
            "4 - Storage",
            "ContainerWidth",
            6,
            new ConfigDescription(
                "Number of inventory slot columns for Freyja's Feeder (default 6).",
                new AcceptableValueRange<int>(2, 8)));

        // The maxima allow 8 columns by 4 rows, or 32 slots.
        ContainerHeight = config.Bind(
            "4 - Storage",
            "ContainerHeight",
            4,
            new ConfigDescription(
                "Number of inventory slot rows for Freyja's Feeder (default 4 = 24 slots).",
                new AcceptableValueRange<int>(2, 4)));

        PullFromNearbyChests = config.Bind(
            "4 - Storage",
            "PullFromNearbyChests",
            false,
            "If true, Freyja's Feeder will also search nearby standard chests (within FeedRange) for matching food if its own inventory runs out.");

        EnableAnyChestFeeding = config.Bind(
            "4 - Storage",
            "EnableAnyChestFeeding",
            false,
            "If true, any standard chest in the world will also feed nearby hungry animals within FeedRange.");

        // Each cost range starts at 0.
        WoodCost = config.Bind(
            "5 - Crafting",
            "WoodCost",
            10,
            new ConfigDescription(
                "Wood cost to build Freyja's Feeder.",
                new AcceptableValueRange<int>(0, 100)));

        FineWoodCost = config.Bind(
            "5 - Crafting",
            "FineWoodCost",
            5,
            new ConfigDescription(
                "Fine Wood cost to build Freyja's Feeder.",
                new AcceptableValueRange<int>(0, 100)));

        BronzeCost = config.Bind(
            "5 - Crafting",
            "BronzeCost",
            2,
            new ConfigDescription(
                "Bronze cost to build Freyja's Feeder.",
                new AcceptableValueRange<int>(0, 50)));

        DandelionCost = config.Bind(
            "5 - Crafting",
            "DandelionCost",
            2,
            new ConfigDescription(
                "Dandelion offering cost to build Freyja's Feeder.",
                new AcceptableValueRange<int>(0, 50)));

        ModelFile = config.Bind(
            "6 - Visuals",
            "ModelFile",
            "FreyjasFeeder.obj",
            "Filename of custom 3D model for Freyja's Feeder. Set to 'none' to use vanilla chest visuals.");

        ModelScale = config.Bind(
            "6 - Visuals",
            "ModelScale",
            1.0f,
            new ConfigDescription(
                "Uniform scale of custom 3D model.",
                new AcceptableValueRange<float>(0.1f, 5f)));

        ModelRotationY = config.Bind(
            "6 - Visuals",
            "ModelRotationY",
            0f,
            new ConfigDescription(
                "Y rotation offset in degrees.",
                new AcceptableValueRange<float>(-180f, 180f)));

        // The three offsets have no range, unlike scale and rotation.
        ModelOffsetX = config.Bind(
            "6 - Visuals",
            "ModelOffsetX",
            0f,
            "X position offset in meters.");

        ModelOffsetY = config.Bind(
            "6 - Visuals",
            "ModelOffsetY",
            0f,
            "Y position offset in meters.");

        ModelOffsetZ = config.Bind(
            "6 - Visuals",
            "ModelOffsetZ",
            0f,
            "Z position offset in meters.");
    }
}
