/*
 * Each scenario is built through the World base class: Start, optionally given config lines under
 * their section headers, then feeders, chests and creatures placed at two coordinates. Wait then
 * lets time pass, and the asserts read trough counts, hunger, health, taming and the hover text.
 * GiveAway hands a container to another client, so the tests can show that only containers this
 * client owns are used.
 */
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace FreyjasFeeder.Tests;

public class FeedingTests : World
{
    [Fact]
    public void FeederFeedsHungryPetsAndWildCreaturesInRangeAndShowsItOnHover()
    {
        Start();
        Container feeder = Feeder(0f, 0f, "Raspberry", 10);
        Character pet = Spawn("Boar", 3f, 0f, tamed: true);
        Character wild = Spawn("Boar", -4f, 2f);
        Character meatEater = Spawn("Wolf", 2f, 2f, tamed: true);
        Character far = Spawn("Boar", 40f, 0f);
        // Before any wait, the tamed boar and wolf and the wild boar in range are counted, all
        // three hungry; the boar at 40 is left out.
        Assert.EndsWith("Nearby: 2 pets, 1 wild (3 hungry)</color>", feeder.GetHoverText());

        Wait();

        // Two raspberries went, one to each boar; the wolf takes none, which leaves 1 hungry in
        // the status.
        Assert.Equal(8, Count(feeder));
        Assert.False(Hungry(pet));
        Assert.False(Hungry(wild));
        Assert.True(Hungry(meatEater));
        Assert.True(Hungry(far));
        string hover = feeder.GetHoverText();
        Assert.StartsWith("Freyja's Feeder\n[E] Open\n<color=#fde047>Freyja's Grace:</color>", hover);
        Assert.Contains("Food in trough: 8 items", hover);
        Assert.EndsWith("Nearby: 2 pets, 1 wild (1 hungry)</color>", hover);
    }

    [Fact]
    public void FeederFeedsAtMostMaxFeedsPerCycleAndOnlyWhenThisClientOwnsIt()
    {
        Start("[1 - General]", "MaxFeedsPerCycle = 1");
        Container feeder = Feeder(0f, 0f, "Raspberry", 10);
        Spawn("Boar", 3f, 0f, tamed: true);
        Spawn("Boar", -3f, 0f, tamed: true);
        Container others = Feeder(100f, 0f, "Raspberry", 10);
        GiveAway(others);
        Character beside = Spawn("Boar", 102f, 0f, tamed: true);

        Wait();

        // With MaxFeedsPerCycle = 1, only one of the two hungry boars is fed, so 10 becomes 9; the
        // other client's feeder keeps all 10.
        Assert.Equal(9, Count(feeder));
        Assert.Equal(10, Count(others));
        Assert.True(Hungry(beside));
    }

    [Fact]
    public void HealingIsCappedAndHeldBackByTheCooldownWhileHungerStillFeeds()
    {
        Start();
        Container feeder = Feeder(0f, 0f, "Carrot", 10);
        Character pet = Spawn("Boar", 3f, 0f, tamed: true);
        pet.SetHealth(5f);
        Feed(pet);

        Wait();
        // The pet was fed beforehand, so the one carrot taken went to healing it from 5 to 20.
        Assert.Equal((20f, 9), (pet.GetHealth(), Count(feeder)));

        // Injured again within HealCooldown, and not hungry: nothing is given.
        pet.SetHealth(10f);
        Wait(5.1);
        Assert.Equal((10f, 9), (pet.GetHealth(), Count(feeder)));

        // Hungry within the cooldown: fed, but not healed.
        pet.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
        Wait(5.1);
        Assert.Equal((10f, 8), (pet.GetHealth(), Count(feeder)));
        Assert.False(Hungry(pet));
    }

    [Fact]
    public void PreventOvercrowdingStopsFeedingASpeciesAtMaxCreaturesLimit()
    {
        Start("[2 - Tamed Pets]", "PreventOvercrowding = true", "MaxCreaturesLimit = 2");
        Container feeder = Feeder(0f, 0f, "Raspberry", 5);
        feeder.GetInventory().AddItem(ZNetScene.instance.GetPrefab("RawMeat"), 5);
        Character boar = Spawn("Boar", 3f, 0f, tamed: true);
        Spawn("Boar", -3f, 0f, tamed: true);
        Character wolf = Spawn("Wolf", 0f, 3f, tamed: true);

        Wait();

        // Two tamed boars reach MaxCreaturesLimit = 2, so boars get nothing, while the lone wolf
        // eats one of the ten items.
        Assert.True(Hungry(boar));
        Assert.False(Hungry(wolf));
        Assert.Equal(9, Count(feeder));
    }

    [Fact]
    public void AlertedWildCreatureIsFedOnlyWhenAllowedThenTamedFasterByTheMultiplier()
    {
        Start("[2 - Tamed Pets]", "FeedTamed = false", "[3 - Taming Untamed]", "TamingSpeedMultiplier = 5");
        Container feeder = Feeder(0f, 0f, "Raspberry", 10);
        Character pet = Spawn("Boar", -3f, 0f, tamed: true);
        Character wild = Spawn("Boar", 3f, 0f);
        MonsterAI ai = wild.GetComponent<MonsterAI>();
        // Alerted, it is not tamed by the game's own countdown, which stops while alerted.
        ai.m_alerted = ai.m_despawnInDay = ai.m_eventCreature = true;
        // Less than the 12 s that one feed takes off at 5x.
        wild.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 10f);

        Wait();
        Assert.True(Hungry(wild));
        Assert.Equal(10, Count(feeder));

        // Turned on at run time without a new Start; the next cycle uses it.
        FeederSettings.FeedUntamedWhenAlerted.Value = true;
        Wait(5.1);
        Assert.False(Hungry(wild));
        Assert.True(wild.IsTamed());
        // Taming also clears the despawn and event flags set above.
        Assert.False(ai.m_despawnInDay || ai.m_eventCreature);
        // The tamed boar stays hungry, as FeedTamed is false.
        Assert.True(Hungry(pet));
        Assert.Equal(9, Count(feeder));
    }

    [Fact]
    public void PullFromNearbyChestsTakesFoodOnlyFromAPlainChestInRangeThisClientOwns()
    {
        Start("[4 - Storage]", "PullFromNearbyChests = true");
        // Placed first, so that they come first in the tracked set.
        Container otherFeeder = Feeder(5f, 0f, "Raspberry", 5);
        GiveAway(otherFeeder);
        Container farChest = Chest(30f, 0f, "Raspberry", 5);
        Container othersChest = Chest(3f, 3f, "Raspberry", 5);
        GiveAway(othersChest);
        Container nearChest = Chest(4f, 4f, "Raspberry", 5);
        Container feeder = Feeder(0f, 0f);
        Character pet = Spawn("Boar", 2f, 0f, tamed: true);

        Wait();

        Assert.False(Hungry(pet));
        // Only nearChest, in range and owned here, gave food; the other client's feeder and chest
        // are passed over though close, and farChest at 30 is out of range.
        Assert.Equal((5, 5, 5, 4), (Count(otherFeeder), Count(farChest), Count(othersChest), Count(nearChest)));
    }

    [Fact]
    public void AnyChestFeedingFeedsFromEveryPlainChestThisClientOwns()
    {
        Start("[4 - Storage]", "EnableAnyChestFeeding = true");
        Container chest = Chest(0f, 0f, "Raspberry", 5);
        Character pet = Spawn("Boar", 2f, 0f, tamed: true);
        Container othersChest = Chest(100f, 0f, "Raspberry", 5);
        GiveAway(othersChest);
        Character beside = Spawn("Boar", 102f, 0f, tamed: true);

        Wait(5.1);

        Assert.False(Hungry(pet));
        Assert.True(Hungry(beside));
        // Only the chest owned here fed, giving one item; the other client's chest fed nothing.
        Assert.Equal((4, 5), (Count(chest), Count(othersChest)));
    }

    [Fact]
    public void DisabledModRegistersNothingScansNothingAndShowsNoStatus()
    {
        Start("[1 - General]", "Enabled = false", "[4 - Storage]", "EnableAnyChestFeeding = true");
        // With Enabled = false at start, the feeder prefab is never registered and never reaches
        // the build pieces.
        Assert.Null(PrefabManager.Instance.GetPrefab(FeederPiece.PrefabName));
        Assert.DoesNotContain(Player.m_localPlayer.GetBuildPieces(), p => p.m_name == "Freyja's Feeder");
        Chest(0f, 0f, "Raspberry", 5);
        Character pet = Spawn("Boar", 2f, 0f, tamed: true);
        Wait(5.1);
        Assert.True(Hungry(pet));

        // Turned off while running.
        Start();
        Container feeder = Feeder(0f, 0f, "Raspberry", 5);
        pet = Spawn("Boar", 2f, 0f, tamed: true);
        FeederSettings.Enabled.Value = false;
        Wait();
        Assert.True(Hungry(pet));
        // Once disabled, the hover text keeps only the name and the open prompt, with no grace or
        // status lines.
        Assert.Equal("Freyja's Feeder\n[E] Open", feeder.GetHoverText());
    }
}
