using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FreyjasFeeder;

/// <summary>
/// Container tracking utility for Freyja's Feeder and global animal feeding.
/// </summary>
internal static class ContainerTracker
{
    /// <summary>
    /// A set, so a repeated Awake cannot add a chest twice. It holds feeders too, so readers have
    /// to skip those themselves.
    /// </summary>
    private static readonly HashSet<Container> s_containers = new();

    public static IEnumerable<Container> Containers => s_containers;

    public static void Register(Container container)
    {
        if (container != null && !s_containers.Contains(container))
        {
            s_containers.Add(container);
        }
    }

    public static void Unregister(Container container)
    {
        if (container != null)
        {
            s_containers.Remove(container);
        }
    }

    public static void Clear()
    {
        s_containers.Clear();
    }
}

/// <summary>
/// Patch to register standard chests when they awake.
/// </summary>
[HarmonyPatch(typeof(Container), "Awake")]
internal static class ContainerAwakePatch
{
    /// <summary>
    /// Runs after the game's Awake, so every Container, feeder or not, is registered.
    /// </summary>
    private static void Postfix(Container __instance)
    {
        if (__instance != null)
        {
            ContainerTracker.Register(__instance);
        }
    }
}

/// <summary>
/// Patch to unregister chests when they are destroyed.
/// </summary>
[HarmonyPatch(typeof(Container), "OnDestroyed")]
internal static class ContainerOnDestroyedPatch
{
    /// <summary>
    /// Removes the chest before the game's own teardown runs. Readers still skip entries that
    /// compare equal to null.
    /// </summary>
    private static void Prefix(Container __instance)
    {
        if (__instance != null)
        {
            ContainerTracker.Unregister(__instance);
        }
    }
}

/// <summary>
/// Append automation status to hover text for Freyja's Feeder.
/// </summary>
[HarmonyPatch(typeof(Container), "GetHoverText")]
internal static class ContainerHoverTextPatch
{
    /// <summary>
    /// Adds the status on a new line after the game's hover text, and only for containers that
    /// carry a FeederController.
    /// </summary>
    private static void Postfix(Container __instance, ref string __result)
    {
        if (__instance == null || !FeederSettings.Enabled.Value)
        {
            return;
        }

        var controller = __instance.GetComponent<FeederController>();
        if (controller == null)
        {
            return;
        }

        string summary = controller.GetStatusSummary();
        if (!string.IsNullOrEmpty(summary))
        {
            __result += "\n" + summary;
        }
    }
}
