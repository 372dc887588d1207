using System;
using System.IO;
using System.Linq;
using BepInEx;
using FreyjasFeeder;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The mod keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FreyjasFeeder.Tests;

/// <summary>
/// A fresh stand-in world for each test: the plugin started as the loader does, the game loaded,
/// and frames of 0.1 s.
/// </summary>
public abstract class World : IDisposable
{
    protected readonly string GameDirectory = Directory.CreateTempSubdirectory("feeder").FullName;

    /// <summary>Writes these config lines, then starts the plugin and loads the game.</summary>
    protected void Start(params string[] configLines)
    {
        string configDirectory = Directory.CreateDirectory(Path.Combine(GameDirectory, "BepInEx", "config")).FullName;
        File.WriteAllLines(Path.Combine(configDirectory, FreyjasFeederPlugin.PluginGuid + ".cfg"), configLines);
        StandInLoader.Start<FreyjasFeederPlugin>(GameDirectory);
        StandInGame.Load();
        Engine.Step(0.1f);
    }

    protected static GameObject Place(string prefabName, float x, float z) =>
        Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), new Vector3(x, 0f, z), Quaternion.identity);

    protected static Container Feeder(float x, float z, string item = null, int count = 0) => Fill(Place(FeederPiece.PrefabName, x, z), item, count);

    protected static Container Chest(float x, float z, string item = null, int count = 0) => Fill(Place("piece_chest_wood", x, z), item, count);

    private static Container Fill(GameObject piece, string item, int count)
    {
        Container container = piece.GetComponent<Container>();
        if (item != null)
        {
            container.GetInventory().AddItem(ZNetScene.instance.GetPrefab(item), count);
        }
        return container;
    }

    protected static int Count(Container container) => container.GetInventory().GetAllItems().Sum(i => i.m_stack);

    /// <summary>A hungry creature that has never eaten.</summary>
    protected static Character Spawn(string name, float x, float z, bool tamed = false)
    {
        Character creature = Place(name, x, z).GetComponent<Character>();
        creature.SetTamed(tamed);
        return creature;
    }

    protected static void Feed(Character creature) =>
        creature.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);

    protected static void GiveAway(Component piece) => piece.GetComponent<ZNetView>().GetZDO().SetOwner(2L);

    protected static bool Hungry(Character creature) => creature.GetComponent<Tameable>().IsHungry();

    /// <summary>
    /// 2.1 s holds exactly one scan of a feeder placed just before, whose first scan comes 0.5 to 2 s
    /// after it wakes; each 5.1 s after that holds the next one, at the default FeedInterval.
    /// </summary>
    protected static void Wait(double seconds = 2.1)
    {
        for (int i = 0; i < Math.Round(seconds * 10); i++)
        {
            Engine.Step(0.1f);
        }
    }

    public void Dispose()
    {
        Engine.Reset();
        Directory.Delete(GameDirectory, true);
    }
}
