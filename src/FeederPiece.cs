/*
 * Registers the feeder as a buildable Hammer piece in two stages. First it clones the wooden chest
 * prefab once vanilla prefabs exist, giving the clone a resized Container, a FeederController and
 * the OBJ visuals. Then a throttled per-frame Update retries piece registration until the scene
 * and item database are ready, filling in Piece fields, build costs, an optional icon and the
 * shader upgrade. Static flags mark each finished stage so it runs once, and Shutdown resets them
 * along with the shared feeder and container lists. After registration, the local player is
 * unlocked through reflection on Player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FreyjasFeeder
{
    internal static class FeederPiece
    {
        internal const string PrefabName = "ELVOTIA_FreyjasFeeder";
        private const string BaseChestPrefabName = "piece_chest_wood";
        private const string DisplayName = "Freyja's Feeder";
        private const string Description = "Sacred trough blessed by Freyja. Automatically feeds nearby tamed pets and untamed beasts from its stores.";

        /// <summary>
        /// The registration flags advance in order: prefab cloned, piece handed to PieceManager,
        /// placed in the Hammer table, then fully finalized; once s_pieceRegistered is set
        /// TryRegisterContent does nothing.
        /// </summary>
        private static bool s_prefabRegistered;
        private static bool s_pieceManagerAdded;
        private static bool s_pieceTableRegistered;
        private static bool s_pieceRegistered;
        private static bool s_registrationWarningLogged;
        /// <summary>
        /// Countdown in seconds that limits TryRegisterContent to one attempt per second; at zero
        /// or below the next call attempts at once.
        /// </summary>
        private static float s_registrationTimer;

        /// <summary>
        /// Maps an item prefab name to its ItemDrop so requirement lookups avoid rescanning every
        /// Piece; entries are revalidated before reuse.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> s_cachedRequirementItems = new Dictionary<string, ItemDrop>();

        /// <summary>
        /// Reflection handles for Player methods, looked up on first need and then reused; if a
        /// lookup finds nothing the handle stays null and its invoke is skipped.
        /// </summary>
        private static MethodInfo s_addKnownPieceMethod;
        private static MethodInfo s_updateAvailablePiecesListMethod;

        internal static void Initialize()
        {
            // Only subscribes here; the clone is built in the handler once vanilla prefabs are
            // loaded.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        }

        internal static void Shutdown()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // Clearing the flags lets a later Initialize and Update cycle register everything
            // again; the reflection handles are left as they are.
            s_cachedRequirementItems.Clear();
            s_prefabRegistered = false;
            s_pieceManagerAdded = false;
            s_pieceTableRegistered = false;
            s_pieceRegistered = false;
            s_registrationWarningLogged = false;
            s_registrationTimer = 0f;
            FeederController.AllFeeders.Clear();
            ContainerTracker.Clear();
        }

        internal static void Update()
        {
            // While disabled, no registration, unlock or chest update happens this frame.
            if (!FeederSettings.Enabled.Value)
            {
                return;
            }

            // Order matters: EnsureLocalPlayerKnownPiece returns early until registration has set
            // s_pieceRegistered, while the global chest update runs on every enabled frame.
            TryRegisterContent();
            EnsureLocalPlayerKnownPiece();
            FeederController.UpdateGlobalChests();
        }

        private static void OnVanillaPrefabsAvailable()
        {
            // Resetting the timer makes the next Update attempt content registration immediately
            // instead of waiting out the rest of the second.
            s_registrationTimer = 0f;
            TryRegisterPrefab();
        }

        private static void ConfigureContainer(GameObject prefab)
        {
            // A wooden chest clone normally has a Container already; AddComponent only guarantees
            // the settings below have a target.
            Container container = prefab.GetComponent<Container>();
            if (container == null)
            {
                container = prefab.AddComponent<Container>();
            }

            container.m_name = DisplayName;
            container.m_width = FeederSettings.ContainerWidth.Value;
            container.m_height = FeederSettings.ContainerHeight.Value;
            container.m_checkGuardStone = true;
            container.m_autoDestroyEmpty = false;
            // With no default items a newly placed feeder starts empty, and m_autoDestroyEmpty
            // false keeps it from being destroyed when emptied.
            container.m_defaultItems = null;
        }

        private static void TryRegisterPrefab()
        {
            // Both the prefab event and every throttled content attempt call this, so the flag
            // makes the clone get built only once.
            if (!FeederSettings.Enabled.Value || s_prefabRegistered)
            {
                return;
            }

            try
            {
                GameObject basePrefab = PrefabManager.Instance.GetPrefab(BaseChestPrefabName);
                // Falls back to the scene's prefab list when the prefab manager does not return
                // the chest.
                if (basePrefab == null && ZNetScene.instance != null)
                {
                    basePrefab = ZNetScene.instance.GetPrefab(BaseChestPrefabName);
                }
                if (basePrefab == null)
                {
                    // Logged only once until a success clears the flag, since this path can repeat
                    // every second.
                    if (!s_registrationWarningLogged)
                    {
                        FreyjasFeederPlugin.Log.LogWarning("Freyja's Feeder: could not find piece_chest_wood.");
                        s_registrationWarningLogged = true;
                    }
                    return;
                }

                GameObject feederPrefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, basePrefab);
                if (feederPrefab == null)
                {
                    FreyjasFeederPlugin.Log.LogError("Freyja's Feeder: failed to clone piece_chest_wood.");
                    return;
                }

                // Container and controller are set up before ApplyToPrefab, which nulls the
                // Container's open and closed visuals; AddPrefab then registers the finished
                // clone.
                ConfigureContainer(feederPrefab);
                feederPrefab.AddComponent<FeederController>();
                FeederModel.ApplyToPrefab(feederPrefab);
                PrefabManager.Instance.AddPrefab(feederPrefab);

                s_prefabRegistered = true;
                s_registrationWarningLogged = false;
                FreyjasFeederPlugin.Log.LogInfo("Freyja's Feeder: registered prefab " + PrefabName + ".");
            }
            catch (Exception e)
            {
                FreyjasFeederPlugin.Log.LogError("Freyja's Feeder: prefab registration failed: " + e);
            }
        }

        private static void TryRegisterContent()
        {
            if (!FeederSettings.Enabled.Value || s_pieceRegistered)
            {
                return;
            }

            // The timer is reset to 1 after each attempt, so at 60 frames per second about 60
            // frames pass between tries.
            s_registrationTimer -= Time.deltaTime;
            if (s_registrationTimer > 0f)
            {
                return;
            }
            s_registrationTimer = 1f;

            TryRegisterPrefab();

            ZNetScene scene = ZNetScene.instance;
            // Waits until the prefab exists, the scene has loaded its prefab list and ObjectDB is
            // available, since requirement items may be resolved through ObjectDB.
            if (!s_prefabRegistered || scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0
                || ObjectDB.instance == null)
            {
                return;
            }

            GameObject feederPrefab = PrefabManager.Instance.GetPrefab(PrefabName);
            if (feederPrefab == null)
            {
                return;
            }

            try
            {
                // Runs on every attempt to get the category id, while the flags below keep
                // AddPiece and the table registration from repeating when a later step threw and
                // the attempt is retried.
                Piece.PieceCategory categoryId = PieceManager.Instance.AddPieceCategory("ELVOTIA");

                if (!s_pieceManagerAdded)
                {
                    PieceConfig pieceConfig = new PieceConfig
                    {
                        Name = DisplayName,
                        Description = Description,
                        PieceTable = "Hammer",
                        Category = "ELVOTIA",
                        Enabled = true
                    };
                    PieceManager.Instance.AddPiece(new CustomPiece(feederPrefab, false, pieceConfig));
                    s_pieceManagerAdded = true;
                }

                if (!s_pieceTableRegistered)
                {
                    PieceManager.Instance.RegisterPieceInPieceTable(feederPrefab, "Hammer", "ELVOTIA");
                    s_pieceTableRegistered = true;
                }

                FinalizePiece(feederPrefab, categoryId);
                // Retried here because creature prefabs are in the scene by now, so a creature
                // shader that was missing when the model was first applied may be found.
                FeederModel.TryUpgradeShader(feederPrefab);
                // Set only after finalizing succeeds; an exception above leaves it false so the
                // next second retries.
                s_pieceRegistered = true;
                FreyjasFeederPlugin.Log.LogInfo("Freyja's Feeder: added to live Hammer PieceTable in category 'ELVOTIA' (id=" + (int)categoryId + ").");

                RefreshPieceCategories();
                EnsureLocalPlayerKnownPiece();
            }
            catch (Exception e)
            {
                FreyjasFeederPlugin.Log.LogError("Freyja's Feeder: piece registration failed: " + e);
            }
        }

        private static void FinalizePiece(GameObject prefab, Piece.PieceCategory categoryId)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                return;
            }

            piece.m_name = DisplayName;
            piece.m_description = Description;
            piece.m_category = categoryId;
            piece.m_craftingStation = null;
            // The default value of the flags enum sets no usage tags.
            piece.m_usage = default(Piece.UsageTagFlags);
            piece.m_groundPiece = true;
            piece.m_clipGround = true;
            piece.m_canBeRemoved = true;
            // Costs are rebuilt from the current settings each time the piece is finalized.
            piece.m_resources = BuildRequirements();

            Sprite icon = FeederModel.LoadPieceIcon();
            if (icon != null)
            {
                piece.m_icon = icon;
            }
        }

        private static Piece.Requirement[] BuildRequirements()
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();

            // A cost of zero or less leaves that item out, and unresolved items are skipped with a
            // warning, so the array can hold fewer than four entries or none.
            AddRequirement(requirements, "Wood", FeederSettings.WoodCost.Value);
            AddRequirement(requirements, "FineWood", FeederSettings.FineWoodCost.Value);
            AddRequirement(requirements, "Bronze", FeederSettings.BronzeCost.Value);
            AddRequirement(requirements, "Dandelion", FeederSettings.DandelionCost.Value);

            return requirements.ToArray();
        }

        private static void AddRequirement(List<Piece.Requirement> requirements, string itemName, int amount)
        {
            if (amount <= 0)
            {
                return;
            }

            ItemDrop item = ResolveRequirementItem(itemName);
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                FreyjasFeederPlugin.Log.LogWarning(
                    "Freyja's Feeder: build requirement " + itemName + " could not be resolved.");
                return;
            }

            requirements.Add(new Piece.Requirement
            {
                m_resItem = item,
                m_amount = amount,
                m_recover = true
            });
        }

        private static ItemDrop ResolveRequirementItem(string prefabName)
        {
            ItemDrop cachedItem;
            // A cached entry is reused only while it and its shared item data are still valid;
            // otherwise the search runs again and overwrites it.
            if (s_cachedRequirementItems.TryGetValue(prefabName, out cachedItem) && cachedItem != null && cachedItem.m_itemData != null && cachedItem.m_itemData.m_shared != null)
            {
                return cachedItem;
            }

            // Searches the requirements of every loaded Piece, including ones not in the scene,
            // matching on the ItemDrop object's name; "Wood", for example, is found on any piece
            // that costs wood.
            foreach (Piece piece in Resources.FindObjectsOfTypeAll<Piece>())
            {
                if (piece == null || piece.m_resources == null)
                {
                    continue;
                }
                for (int j = 0; j < piece.m_resources.Length; j++)
                {
                    Piece.Requirement resource = piece.m_resources[j];
                    if (resource == null || resource.m_resItem == null)
                    {
                        continue;
                    }
                    if (resource.m_resItem.name != prefabName)
                    {
                        continue;
                    }
                    if (resource.m_resItem.m_itemData == null || resource.m_resItem.m_itemData.m_shared == null)
                    {
                        continue;
                    }
                    s_cachedRequirementItems[prefabName] = resource.m_resItem;
                    return resource.m_resItem;
                }
            }

            // Used only when no loaded piece lists the item as a requirement.
            if (ObjectDB.instance != null)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefabName);
                ItemDrop item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
                {
                    s_cachedRequirementItems[prefabName] = item;
                    return item;
                }
            }

            // A miss is not cached, so a later call searches again.
            return null;
        }

        private static void EnsureLocalPlayerKnownPiece()
        {
            if (!s_pieceRegistered || Player.m_localPlayer == null)
            {
                return;
            }

            // Checked by display name; every Update where it is still unknown tries to add it
            // again.
            if (!Player.m_localPlayer.IsRecipeKnown(DisplayName))
            {
                GameObject feederPrefab = PrefabManager.Instance.GetPrefab(PrefabName);
                Piece piece = feederPrefab != null ? feederPrefab.GetComponent<Piece>() : null;
                if (piece != null)
                {
                    if (s_addKnownPieceMethod == null)
                    {
                        s_addKnownPieceMethod = typeof(Player).GetMethod("AddKnownPiece",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    }
                    if (s_updateAvailablePiecesListMethod == null)
                    {
                        s_updateAvailablePiecesListMethod = typeof(Player).GetMethod("UpdateAvailablePiecesList",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    }

                    try
                    {
                        // UpdateAvailablePiecesList rebuilds the player's buildable list after the
                        // piece is added; either call is skipped silently if its method was not
                        // found.
                        s_addKnownPieceMethod?.Invoke(Player.m_localPlayer, new object[] { piece });
                        s_updateAvailablePiecesListMethod?.Invoke(Player.m_localPlayer, null);
                        RefreshPieceCategories();
                        FreyjasFeederPlugin.Log.LogInfo("Freyja's Feeder: unlocked in Hammer menu for local player.");
                    }
                    catch (Exception e)
                    {
                        FreyjasFeederPlugin.Log.LogWarning("Freyja's Feeder: error adding known piece to player: " + e.Message);
                    }
                }
            }
        }

        private static void RefreshPieceCategories()
        {
            try
            {
                // The non-public method is looked up on every call; if it is absent nothing
                // happens, and an exception while invoking is only logged.
                MethodInfo refreshMethod = typeof(PieceManager).GetMethod("RefreshCategories", BindingFlags.Instance | BindingFlags.NonPublic);
                if (refreshMethod != null)
                {
                    refreshMethod.Invoke(PieceManager.Instance, null);
                }
            }
            catch (Exception e)
            {
                FreyjasFeederPlugin.Log.LogWarning("Freyja's Feeder: could not refresh categories: " + e.Message);
            }
        }
    }
}
