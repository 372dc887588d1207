/*
 * Feeds nearby tameable creatures automatically from a chest's inventory. Each feeder counts down
 * its own staggered timer. On the client that owns the chest, it scans characters within range and
 * feeds hungry or injured tamed creatures and hungry untamed ones, up to a per-cycle budget. A
 * static path does the same for every tracked non-feeder chest on one shared timer, drawing only
 * from that chest. Both paths fill one static character buffer, take the first matching item and
 * end in ApplyFeed. ApplyFeed removes one item, stamps the creature's feeding time in network
 * data, plays effects and then heals or advances taming.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FreyjasFeeder;

/// <summary>
/// Needs a Container and a ZNetView on the same object. Update skips scans while the ZNetView is
/// missing, and PerformFeedScan returns at once without the Container.
/// </summary>
public sealed class FeederController : MonoBehaviour
{
    /// <summary>
    /// Registry of enabled feeders. OnEnable adds each instance at most once, and OnDisable and
    /// OnDestroy both remove it, so a disabled feeder is absent from the list.
    /// </summary>
    public static readonly List<FeederController> AllFeeders = new();

    private Container m_container = null!;
    private ZNetView m_nview = null!;
    /// <summary>
    /// Seconds left until this feeder's next scan. Update counts it down by frame time.
    /// </summary>
    private float m_timer;

    /// <summary>
    /// Scratch list shared by both scan paths and GetStatusSummary. Each caller clears and refills
    /// it before reading. IsOvercrowded reads whatever the current scan put in it.
    /// </summary>
    private static readonly List<Character> s_charBuffer = new();
    /// <summary>
    /// Holds the Time.time of each creature's last heal, keyed by Unity instance ID.
    /// CanHealCreature reads it, and ApplyFeed writes it only when health was actually restored.
    /// </summary>
    private static readonly Dictionary<int, float> s_healCooldowns = new();
    /// <summary>
    /// Reflection handle for Tameable's Tame method. It is looked up the first time a creature's
    /// taming time reaches zero and is reused afterwards.
    /// </summary>
    private static System.Reflection.MethodInfo? s_tameMethod;
    /// <summary>
    /// One countdown for all non-feeder chests, so every such chest is scanned in the same pass
    /// when it runs out.
    /// </summary>
    private static float s_globalChestScanTimer;

    /// <summary>
    /// Falls back to GetComponent while the cached field is still null, so callers get the chest
    /// even before Awake has run.
    /// </summary>
    public Container Container
    {
        get
        {
            if (m_container == null)
            {
                m_container = GetComponent<Container>();
            }

            return m_container;
        }
    }

    private void Awake()
    {
        m_container = GetComponent<Container>();
        m_nview = GetComponent<ZNetView>();

        FeederModel.EnsureVisuals(gameObject);

        // Stagger scans so many chests don't run simultaneous expensive lookups
        m_timer = Random.Range(0.5f, 2.0f);
    }

    private void OnEnable()
    {
        // The Contains check keeps a re-enabled feeder from being listed twice.
        if (!AllFeeders.Contains(this))
        {
            AllFeeders.Add(this);
        }
    }

    private void OnDisable()
    {
        AllFeeders.Remove(this);
    }

    private void OnDestroy()
    {
        // Removing again after OnDisable does no harm, because List.Remove returns false when the
        // item is absent.
        AllFeeders.Remove(this);
    }

    private void Update()
    {
        if (!FeederSettings.Enabled.Value)
        {
            return;
        }

        m_timer -= Time.deltaTime;
        if (m_timer > 0f)
        {
            return;
        }

        // The timer resets before the ownership check. Clients that do not own the chest therefore
        // also wait a full interval instead of retrying every frame.
        m_timer = FeederSettings.FeedInterval.Value;

        // Only the owner runs the scan
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            PerformFeedScan();
        }
    }

    /// <summary>
    /// Shared static update for global chest feeding (EnableAnyChestFeeding).
    /// </summary>
    internal static void UpdateGlobalChests()
    {
        if (!FeederSettings.Enabled.Value || !FeederSettings.EnableAnyChestFeeding.Value)
        {
            return;
        }

        s_globalChestScanTimer -= Time.deltaTime;
        if (s_globalChestScanTimer > 0f)
        {
            return;
        }

        // With the default FeedInterval of 5, every eligible chest is scanned about once every 5
        // seconds.
        s_globalChestScanTimer = FeederSettings.FeedInterval.Value;

        foreach (Container chest in ContainerTracker.Containers)
        {
            if (chest == null)
            {
                continue;
            }

            // Skip feeders (they scan on their own instance)
            if (chest.GetComponent<FeederController>() != null)
            {
                continue;
            }

            var nview = chest.GetComponent<ZNetView>();
            // Uses the same ownership rule as Update, so only the chest's owning client scans it.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                continue;
            }

            ScanAndFeedFromContainer(chest);
        }
    }

    /// <summary>
    /// Regular feeding scan for the feeder (feeds and optionally pulls from nearby chests).
    /// </summary>
    private void PerformFeedScan()
    {
        if (m_container == null)
        {
            return;
        }

        Inventory? containerInv = m_container.GetInventory();
        if (containerInv == null)
        {
            return;
        }

        // The feeder's own position is the centre for the creature search and, in TryFeedCreature,
        // for the nearby-chest search.
        Vector3 center = transform.position;
        float range = FeederSettings.FeedRange.Value;

        s_charBuffer.Clear();
        Character.GetCharactersInRange(center, range, s_charBuffer);

        if (s_charBuffer.Count == 0)
        {
            return;
        }

        // Only successful feeds spend this budget; skipped creatures and failed attempts cost
        // nothing. With 4, the loop stops after the fourth creature that actually eats.
        int maxFeeds = FeederSettings.MaxFeedsPerCycle.Value;

        for (int i = 0; i < s_charBuffer.Count && maxFeeds > 0; i++)
        {
            Character ch = s_charBuffer[i];
            if (ch == null || ch.IsDead())
            {
                continue;
            }

            Tameable tameable = ch.GetComponent<Tameable>();
            if (tameable == null)
            {
                continue;
            }

            MonsterAI ai = ch.GetComponent<MonsterAI>();
            // Creatures without a MonsterAI, or with an empty consumable list, cannot be matched
            // to food, so they are dropped before any hunger check.
            if (ai == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
            {
                continue;
            }

            if (tameable.IsTamed())
            {
                if (!FeederSettings.FeedTamed.Value)
                {
                    continue;
                }

                bool isHungry = tameable.IsHungry();
                // A pet counts as injured only if it is below max health, healing is on and
                // CanHealCreature reports its cooldown as over. A pet at full health is fed only
                // when hungry.
                bool isInjured = ch.GetHealth() < ch.GetMaxHealth() && FeederSettings.HealInjuredPets.Value && CanHealCreature(ch);

                if (!isHungry && !isInjured)
                {
                    continue;
                }

                if (FeederSettings.PreventOvercrowding.Value)
                {
                    // The population limit applies only to tamed creatures; wild ones are fed
                    // regardless.
                    if (IsOvercrowded(ch, center, range))
                    {
                        continue;
                    }
                }

                // isInjured is passed as the healing flag, so a pet that is both hungry and
                // injured is healed by the same feed.
                if (TryFeedCreature(ch, tameable, ai, containerInv, true, isInjured))
                {
                    maxFeeds--;
                }
            }
            else
            {
                if (!FeederSettings.FeedUntamed.Value)
                {
                    continue;
                }

                // Untamed creatures are fed for hunger alone; injury plays no part on this branch.
                if (!tameable.IsHungry())
                {
                    continue;
                }

                // Alerted wild creatures are skipped unless the setting allows feeding them.
                if (ai.IsAlerted() && !FeederSettings.FeedUntamedWhenAlerted.Value)
                {
                    continue;
                }

                if (TryFeedCreature(ch, tameable, ai, containerInv, false, false))
                {
                    maxFeeds--;
                }
            }
        }
    }

    /// <summary>
    /// Scan variant for non-Freyja vanilla chests with EnableAnyChestFeeding.
    /// </summary>
    private static void ScanAndFeedFromContainer(Container container)
    {
        Inventory? inv = container.GetInventory();
        if (inv == null)
        {
            return;
        }

        Vector3 center = container.transform.position;
        float range = FeederSettings.FeedRange.Value;

        s_charBuffer.Clear();
        Character.GetCharactersInRange(center, range, s_charBuffer);

        if (s_charBuffer.Count == 0)
        {
            return;
        }

        int maxFeeds = FeederSettings.MaxFeedsPerCycle.Value;

        // Applies the same filters and budget as PerformFeedScan. Feeding goes through
        // ExecuteFeed, which uses only this chest's inventory.
        for (int i = 0; i < s_charBuffer.Count && maxFeeds > 0; i++)
        {
            Character ch = s_charBuffer[i];
            if (ch == null || ch.IsDead())
            {
                continue;
            }

            Tameable tameable = ch.GetComponent<Tameable>();
            if (tameable == null)
            {
                continue;
            }

            MonsterAI ai = ch.GetComponent<MonsterAI>();
            if (ai == null || ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
            {
                continue;
            }

            if (tameable.IsTamed())
            {
                if (!FeederSettings.FeedTamed.Value)
                {
                    continue;
                }

                bool isHungry = tameable.IsHungry();
                bool isInjured = ch.GetHealth() < ch.GetMaxHealth() && FeederSettings.HealInjuredPets.Value && CanHealCreature(ch);

                if (!isHungry && !isInjured)
                {
                    continue;
                }

                if (FeederSettings.PreventOvercrowding.Value)
                {
                    if (IsOvercrowded(ch, center, range))
                    {
                        continue;
                    }
                }

                if (ExecuteFeed(ch, tameable, ai, inv, true, isInjured))
                {
                    maxFeeds--;
                }
            }
            else
            {
                if (!FeederSettings.FeedUntamed.Value)
                {
                    continue;
                }

                if (!tameable.IsHungry())
                {
                    continue;
                }

                if (ai.IsAlerted() && !FeederSettings.FeedUntamedWhenAlerted.Value)
                {
                    continue;
                }

                if (ExecuteFeed(ch, tameable, ai, inv, false, false))
                {
                    maxFeeds--;
                }
            }
        }
    }

    /// <summary>
    /// The feeder's own inventory is tried first. The method returns true only when an item was
    /// found and consumed; false leaves every inventory unchanged.
    /// </summary>
    private bool TryFeedCreature(Character ch, Tameable tameable, MonsterAI ai,
        Inventory feederInv, bool isTamed, bool isHealing)
    {
        // First attempt local feeder inventory
        ItemDrop.ItemData? foodItem = FindMatchingFood(ai, feederInv);
        Inventory? sourceInv = feederInv;

        // If PullFromNearbyChests is enabled and no food found locally, search nearby standard chests
        if (foodItem == null && FeederSettings.PullFromNearbyChests.Value)
        {
            // On a miss, this replaces sourceInv with the chest that holds the food, or with null
            // when no chest does.
            foodItem = FindMatchingFoodInNearbyChests(ai, transform.position, FeederSettings.FeedRange.Value, out sourceInv);
        }

        if (foodItem == null || sourceInv == null)
        {
            return false;
        }

        return ApplyFeed(ch, tameable, ai, sourceInv, foodItem, isTamed, isHealing);
    }

    /// <summary>
    /// Single-inventory variant used by the global chest path; it never looks in other chests.
    /// </summary>
    private static bool ExecuteFeed(Character ch, Tameable tameable, MonsterAI ai,
        Inventory inv, bool isTamed, bool isHealing)
    {
        ItemDrop.ItemData? foodItem = FindMatchingFood(ai, inv);
        if (foodItem == null)
        {
            return false;
        }

        return ApplyFeed(ch, tameable, ai, inv, foodItem, isTamed, isHealing);
    }

    /// <summary>
    /// Expects foodItem to come from sourceInv. It returns true on every call, so callers count
    /// each call as a feed.
    /// </summary>
    private static bool ApplyFeed(Character ch, Tameable tameable, MonsterAI ai,
        Inventory sourceInv, ItemDrop.ItemData foodItem, bool isTamed, bool isHealing)
    {
        // 1. Consume food
        sourceInv.RemoveOneItem(foodItem);

        // 2. Update ZDO tame feeding timer
        var creatureNview = ch.GetComponent<ZNetView>();
        if (creatureNview != null && creatureNview.IsValid())
        {
            if (!creatureNview.IsOwner())
            {
                creatureNview.ClaimOwnership();
            }

            // Stamps the feed time in the creature's network data using network time ticks.
            // Ownership is claimed first so the write comes from the creature's owner.
            creatureNview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        }

        // 3. Trigger vanilla visual soothe effect
        if (tameable.m_sootheEffect != null)
        {
            tameable.m_sootheEffect.Create(ch.GetCenterPoint(), Quaternion.identity);
        }

        // Humanoid consumption effects
        if (ch is Humanoid humanoid && humanoid.m_consumeItemEffects != null)
        {
            humanoid.m_consumeItemEffects.Create(ch.transform.position, Quaternion.identity);
        }

        // Consumption visual animation
        var anim = ch.GetZAnim();
        if (anim != null)
        {
            anim.SetTrigger("consume");
        }

        if (isTamed)
        {
            // Healing
            if (isHealing)
            {
                float maxHealth = ch.GetMaxHealth();
                float currentHealth = ch.GetHealth();
                // The heal is capped at the missing health. With 200 max, 190 current and
                // HealAmount 25, healAmt is 10.
                float healAmt = Mathf.Min(FeederSettings.HealAmount.Value, maxHealth - currentHealth);

                if (healAmt > 0f)
                {
                    ch.Heal(healAmt, true);
                    // The cooldown starts only when a positive amount was healed.
                    s_healCooldowns[ch.GetInstanceID()] = Time.time;
                }
            }
        }
        else
        {
            // Taming logic
            if (FeederSettings.PreventNightDespawn.Value)
            {
                // Both flags are cleared on every feed of an untamed creature while the setting is
                // on.
                ai.SetDespawnInDay(false);
                ai.SetEventCreature(false);
            }

            // Taming speed acceleration
            float tamingMultiplier = FeederSettings.TamingSpeedMultiplier.Value;
            // A multiplier of exactly 1.0 skips this block and leaves taming at vanilla timing.
            if (tamingMultiplier > 1.0f && creatureNview != null && creatureNview.IsValid())
            {
                // Reduce the remaining taming time by bonus seconds scaled by the multiplier.
                float bonusSeconds = 3f * (tamingMultiplier - 1.0f);
                // Falls back to the creature's full taming time when its network data holds no
                // value yet. With multiplier 2.5, bonusSeconds is 3 × 1.5 = 4.5, so 30 seconds
                // left becomes 25.5.
                float tameTimeLeft = creatureNview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime);
                tameTimeLeft = Mathf.Max(0f, tameTimeLeft - bonusSeconds);
                creatureNview.GetZDO().Set(ZDOVars.s_tameTimeLeft, tameTimeLeft);

                // Reaching zero calls Tame through reflection, so taming completes on this feed.
                // If the lookup found nothing, the null-conditional call does nothing.
                if (tameTimeLeft <= 0f)
                {
                    if (s_tameMethod == null)
                    {
                        s_tameMethod = typeof(Tameable).GetMethod("Tame",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Public);
                    }

                    s_tameMethod?.Invoke(tameable, null);
                }
            }
        }

        FreyjasFeederPlugin.Log.LogInfo(
            $"Freyja's Feeder: fed {ch.m_name} (Tamed={isTamed}, Heal={isHealing}) with {foodItem.m_shared.m_name}");
        return true;
    }

    /// <summary>
    /// Returns the first item, in GetAllItems order, whose name matches one of the creature's
    /// consumables. It returns null when ai or inv is null or nothing matches.
    /// </summary>
    private static ItemDrop.ItemData? FindMatchingFood(MonsterAI ai, Inventory inv)
    {
        if (ai == null || inv == null)
        {
            return null;
        }

        List<ItemDrop.ItemData> items = inv.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData item = items[i];
            if (item == null || item.m_shared == null)
            {
                continue;
            }

            if (IsFoodForAI(ai, item))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first chest in set order that is within range, is not a feeder, is owned by
    /// this client and holds matching food. Squared distances avoid a square root.
    /// </summary>
    private static ItemDrop.ItemData? FindMatchingFoodInNearbyChests(MonsterAI ai, Vector3 center, float range, out Inventory? foundInv)
    {
        // Cleared first so the out value is null whenever no chest supplies food, which
        // TryFeedCreature checks.
        foundInv = null;
        float rangeSq = range * range;

        foreach (Container chest in ContainerTracker.Containers)
        {
            if (chest == null)
            {
                continue;
            }

            // Skip other feeders
            if (chest.GetComponent<FeederController>() != null)
            {
                continue;
            }

            // With FeedRange 15, rangeSq is 225, so a chest 16 m away (256) is skipped.
            if ((chest.transform.position - center).sqrMagnitude > rangeSq)
            {
                continue;
            }

            // Only the owning client changes a chest's inventory
            var nview = chest.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                continue;
            }

            Inventory? chestInv = chest.GetInventory();
            if (chestInv == null)
            {
                continue;
            }

            ItemDrop.ItemData? foodItem = FindMatchingFood(ai, chestInv);
            if (foodItem != null)
            {
                foundInv = chestInv;
                return foodItem;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches by shared item name, ignoring case, rather than by item reference. Any stack whose
    /// name equals a consumable's name counts. Null arguments give false.
    /// </summary>
    public static bool IsFoodForAI(MonsterAI ai, ItemDrop.ItemData item)
    {
        if (ai == null || item == null || item.m_shared == null)
        {
            return false;
        }

        if (ai.m_consumeItems != null)
        {
            for (int i = 0; i < ai.m_consumeItems.Count; i++)
            {
                ItemDrop consume = ai.m_consumeItems[i];
                if (consume != null && consume.m_itemData != null && consume.m_itemData.m_shared != null)
                {
                    if (string.Equals(consume.m_itemData.m_shared.m_name, item.m_shared.m_name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// A creature with no recorded heal may always be healed. With HealCooldown 20 and a last heal
    /// at Time.time 100, calls before 120 return false.
    /// </summary>
    private static bool CanHealCreature(Character ch)
    {
        if (ch == null)
        {
            return false;
        }

        int id = ch.GetInstanceID();
        if (s_healCooldowns.TryGetValue(id, out float lastHealTime))
        {
            if (Time.time - lastHealTime < FeederSettings.HealCooldown.Value)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsOvercrowded(Character ch, Vector3 center, float range)
    {
        // Strips the suffix Unity appends to instantiated objects so the name can be compared with
        // neighbours.
        string prefabName = ch.gameObject.name.Replace("(Clone)", "").Trim();
        int count = 0;

        // Counts from s_charBuffer as filled by the calling scan, so it must run after that fill.
        // The creature matches its own prefix and is counted, and any neighbour whose name merely
        // begins with the same text counts too. With MaxCreaturesLimit 10 and ten matching live
        // creatures, the result is true.
        for (int i = 0; i < s_charBuffer.Count; i++)
        {
            Character neighbor = s_charBuffer[i];
            if (neighbor == null || neighbor.IsDead())
            {
                continue;
            }

            if (neighbor.gameObject.name.StartsWith(prefabName, System.StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        return count >= FeederSettings.MaxCreaturesLimit.Value;
    }

    /// <summary>
    /// Builds the status line appended to the chest's hover text. It runs its own character search,
    /// overwriting the shared buffer.
    /// </summary>
    public string GetStatusSummary()
    {
        int foodCount = 0;
        if (m_container != null)
        {
            Inventory? inv = m_container.GetInventory();
            if (inv != null)
            {
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    // Adds up the stack sizes of every item in the feeder, food or not.
                    foodCount += items[i].m_stack;
                }
            }
        }

        Vector3 center = transform.position;
        float range = FeederSettings.FeedRange.Value;

        s_charBuffer.Clear();
        Character.GetCharactersInRange(center, range, s_charBuffer);

        int tamedCount = 0;
        int untamedCount = 0;
        int hungryCount = 0;

        for (int i = 0; i < s_charBuffer.Count; i++)
        {
            Character ch = s_charBuffer[i];
            if (ch == null || ch.IsDead())
            {
                continue;
            }

            Tameable tameable = ch.GetComponent<Tameable>();
            if (tameable == null)
            {
                continue;
            }

            if (tameable.IsTamed())
            {
                tamedCount++;
                // Injured pets count as hungry whenever healing is on, without the heal cooldown.
                // This count can therefore exceed the number a scan would feed.
                if (tameable.IsHungry() || (FeederSettings.HealInjuredPets.Value && ch.GetHealth() < ch.GetMaxHealth()))
                {
                    hungryCount++;
                }
            }
            else
            {
                untamedCount++;
                if (tameable.IsHungry())
                {
                    hungryCount++;
                }
            }
        }

        // The {range:0} format prints the radius with no decimals, for example 15.
        return $"<color=#fde047>Freyja's Grace:</color> <color=#a3e635>Feeding Active ({range:0}m radius)</color>\n" +
               $"<color=#e2e8f0>Food in trough: {foodCount} items</color> | " +
               $"<color=#94a3b8>Nearby: {tamedCount} pets, {untamedCount} wild ({hungryCount} hungry)</color>";
    }
}
