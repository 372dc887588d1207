/*
 * Runs Start once with storage and crafting overrides, then reads back the written config file,
 * the registered feeder prefab with its container, piece and recipe, and the tracked set of
 * chests.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FreyjasFeeder.Tests;

public class StartTests : World
{
    [Fact]
    public void StartWritesTheConfigRegistersTheFeederAndTracksChests()
    {
        Start("[4 - Storage]", "ContainerWidth = 3", "[5 - Crafting]", "WoodCost = 7", "DandelionCost = 0");

        string config = File.ReadAllText(Path.Combine(GameDirectory, "BepInEx", "config", FreyjasFeederPlugin.PluginGuid + ".cfg"));
        Assert.Equal(
            new[] { "[1 - General]", "[2 - Tamed Pets]", "[3 - Taming Untamed]", "[4 - Storage]", "[5 - Crafting]", "[6 - Visuals]" },
            config.Split('\n').Where(l => l.StartsWith("[")).ToArray());
        Assert.Contains("ContainerWidth = 3", config);

        GameObject prefab = PrefabManager.Instance.GetPrefab(FeederPiece.PrefabName);
        Assert.Same(prefab, ZNetScene.instance.GetPrefab(FeederPiece.PrefabName));
        Container container = prefab.GetComponent<Container>();
        // Width 3 comes from the ContainerWidth line given to Start.
        Assert.Equal(("Freyja's Feeder", 3, 4), (container.m_name, container.m_width, container.m_height));
        Assert.NotNull(prefab.GetComponent<FeederController>());

        Piece piece = prefab.GetComponent<Piece>();
        PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        Assert.Contains(prefab, hammer.m_pieces);
        Assert.Equal(PieceManager.Instance.AddPieceCategory("ELVOTIA"), piece.m_category);
        Assert.True(piece.m_category >= Piece.PieceCategory.Max);
        Assert.Null(piece.m_craftingStation);
        // WoodCost = 7 replaces the wood amount, and DandelionCost = 0 leaves dandelions out of
        // the list.
        Assert.Equal(new[] { "Wood 7", "FineWood 5", "Bronze 2" }, piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
        Assert.True(Player.m_localPlayer.IsRecipeKnown("Freyja's Feeder"));
        Assert.Contains(piece, Player.m_localPlayer.GetBuildPieces());

        Container chest = Chest(20f, 0f);
        Assert.Contains(chest, ContainerTracker.Containers);
        // Destroy in the stub acts at once, so the chest leaves the tracked set before the next
        // assert.
        Object.Destroy(chest.gameObject);
        Assert.DoesNotContain(chest, ContainerTracker.Containers);
    }
}
