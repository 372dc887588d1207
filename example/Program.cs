// Runs Freyja's Feeder in the stand-in game, doing the loader's and the game's part. The current
// directory is the game folder (BepInEx/plugins and BepInEx/config under it). Commands are read
// from standard input, one a line, until its end; the README lists them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using FreyjasFeeder;
using UnityEngine;
using Object = UnityEngine.Object;

// Start has to come before StandInGame.Load. It resets the engine and the Jotunn managers and
// creates BepInEx/plugins and BepInEx/config. Load raises OnVanillaPrefabsAvailable as its last
// step, so the plugin must already exist to receive it.
FreyjasFeederPlugin plugin = StandInLoader.Start<FreyjasFeederPlugin>(Directory.GetCurrentDirectory());
StandInGame.Load();
// This is one 0.1 s step before the first command is read, the same step size that wait uses.
Engine.Step(0.1f);

// What the console placed, numbered from 1.
var placed = new List<GameObject>();

string line;
while ((line = Console.ReadLine()) != null)
{
    // A run of spaces counts as one separator, so a blank or all-space line yields no words and is
    // skipped.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    // Only a number that fails to parse and a missing word become a message here; any other
    // exception is not caught by this loop.
    try
    {
        Console.WriteLine(Run(words));
    }
    catch (FormatException)
    {
        Console.WriteLine("bad number in: " + line);
    }
    catch (IndexOutOfRangeException)
    {
        Console.WriteLine("missing argument in: " + line);
    }
}
Object.Destroy(plugin.gameObject);

string Run(string[] args)
{
    switch (args[0])
    {
        case "hammer":
            List<Piece> pieces = Player.m_localPlayer.GetBuildPieces();
            // A piece has its own icon only when its sprite is set and no other listed piece holds
            // the very same sprite object, so two pieces sharing one sprite both show no.
            return string.Join("\n", pieces.Select(p =>
                $"{p.name}: {p.m_name} [category {p.m_category}] {p.m_description}\n" +
                $"  costs: {string.Join(", ", p.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name))}; " +
                $"own icon: {(p.m_icon != null && !pieces.Any(o => o != p && o.m_icon == p.m_icon) ? "yes" : "no")}"));
        case "build":
            // The coordinates are read before Add runs. So build with a name but without
            // coordinates reports a missing argument, even when no piece has that name.
            return Add(ZNetScene.instance.GetPrefab(args[1]), "piece", args[2], args[3]) ?? "no piece named " + args[1];
        case "spawn":
            string added = Add(ZNetScene.instance.GetPrefab(args[1]), "creature", args[2], args[3]);
            if (added == null)
            {
                return "no creature named " + args[1];
            }
            Character creature = placed[^1].GetComponent<Character>();
            // The words tamed, alerted and health are looked for anywhere in the line. A creature
            // spawned without tamed is explicitly set wild.
            creature.SetTamed(args.Contains("tamed"));
            creature.GetComponent<MonsterAI>().m_alerted = args.Contains("alerted");
            // IndexOf gives -1 when the word is absent. If health is the last word, args[health +
            // 1] runs past the end and the line reports a missing argument.
            int health = Array.IndexOf(args, "health");
            if (health > 0)
            {
                creature.SetHealth(Number(args[health + 1]));
            }
            return added;
        case "put":
            Container container = Get(args[1])?.GetComponent<Container>();
            GameObject item = ObjectDB.instance.GetItemPrefab(args[2]);
            if (container == null || item == null)
            {
                return container == null ? "no container #" + args[1] : "no item named " + args[2];
            }
            // AddItem returns how many fitted. For example, "put 1 Wood 600" into an empty 5x2
            // chest, with 50 per stack, reports 500 of 600.
            int count = int.Parse(args[3], CultureInfo.InvariantCulture);
            return $"#{args[1]}: put {container.GetInventory().AddItem(item, count)} of {count} {args[2]}";
        case "wait":
            float seconds = Number(args[1]);
            // Each step is 0.1 s, so the seconds become that many tenths, rounded; for example,
            // wait 2.5 runs 25 steps. The reply echoes the time that was asked for.
            for (int i = 0; i < Math.Round(seconds * 10f); i++)
            {
                Engine.Step(0.1f);
            }
            return $"waited {seconds} s";
        case "hover":
            Container hovered = Get(args[1])?.GetComponent<Container>();
            return hovered != null ? hovered.GetHoverText() : "no container #" + args[1];
        case "look":
            // Numbers stay the ones given at placement, and removed entries are skipped rather
            // than renumbered.
            return string.Join("\n", placed.Select((o, i) => (o, i)).Where(e => e.o != null).Select(e => $"#{e.i + 1} {Describe(e.o)}"));
        case "model":
            GameObject piece = Get(args[1]);
            return piece == null ? "no piece #" + args[1] : string.Join("\n", Children(piece.transform, "").Select(c =>
                $"{c.Path}: renderer {Flag(c.Object.GetComponent<Renderer>()?.enabled)}, " +
                $"collider {Flag(c.Object.GetComponent<Collider>()?.enabled)}, " +
                $"mesh {c.Object.GetComponent<MeshFilter>()?.sharedMesh?.vertexCount.ToString() ?? "none"}"));
        case "remove":
            GameObject removed = Get(args[1]);
            if (removed == null)
            {
                return "no #" + args[1];
            }
            // The destroyed object keeps its slot in placed, so later numbers do not shift; Get
            // then yields null for this number.
            Object.Destroy(removed);
            return "removed #" + args[1];
        default:
            return "unknown command: " + args[0];
    }
}

string Add(GameObject prefab, string kind, string x, string z)
{
    // A piece prefab must carry Piece and a creature prefab must carry Tameable, so an item name
    // or an untameable prefab is refused with null.
    bool fits = prefab != null && (kind == "piece" ? prefab.GetComponent<Piece>() != null : prefab.GetComponent<Tameable>() != null);
    if (!fits)
    {
        return null;
    }
    placed.Add(Object.Instantiate(prefab, new Vector3(Number(x), 0f, Number(z)), Quaternion.identity));
    return $"#{placed.Count} {prefab.name} at {placed[^1].transform.position}";
}

GameObject Get(string number)
{
    int n = int.Parse(number, CultureInfo.InvariantCulture);
    // A number outside 1..Count, or one whose object was removed, gives null, which each command
    // turns into its own not-found message.
    return n >= 1 && n <= placed.Count && placed[n - 1] != null ? placed[n - 1] : null;
}

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

static string Flag(bool? enabled) => enabled == null ? "none" : enabled.Value ? "on" : "off";

// The walk is depth-first: each child comes right before its own descendants, with names joined by
// '/', so A is followed by A/B.
static IEnumerable<(string Path, GameObject Object)> Children(Transform parent, string prefix)
{
    for (int i = 0; i < parent.childCount; i++)
    {
        Transform child = parent.GetChild(i);
        yield return (prefix + child.gameObject.name, child.gameObject);
        foreach ((string, GameObject) grandchild in Children(child, prefix + child.gameObject.name + "/"))
        {
            yield return grandchild;
        }
    }
}

// Anything placed without a Container is taken to be a creature from spawn, carrying Character,
// Tameable and MonsterAI.
static string Describe(GameObject o)
{
    Container container = o.GetComponent<Container>();
    if (container != null)
    {
        IEnumerable<string> items = container.GetInventory().GetAllItems().Select(i => i.m_stack + " " + i.m_shared.m_name);
        return $"{o.name} '{container.m_name}' {container.m_width}x{container.m_height}: {(items.Any() ? string.Join(", ", items) : "empty")}";
    }
    Character c = o.GetComponent<Character>();
    Tameable t = o.GetComponent<Tameable>();
    return $"{o.name} {c.m_name}: tamed {c.IsTamed()}, hungry {t.IsHungry()}, health {c.GetHealth()}/{c.GetMaxHealth()}, " +
        $"taming time left {t.GetRemainingTime():0.#} s, despawn in day {o.GetComponent<MonsterAI>().m_despawnInDay}";
}
