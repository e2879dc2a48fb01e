/*
 * Builds developer reports about the creatures in the loaded ZNetScene. Run walks the scene's
 * prefab list and turns each prefab holding a Character into one semicolon-separated row, using
 * Size for the collider and Drop for each drop-table entry. It sorts the rows and hands them to
 * PrefabDumper.Write, then returns the file and the row count. Attacks yields readable lines for
 * one named humanoid prefab: it gathers every item list and formats each item's attack through
 * Move and Damage. Both stop early when ZNetScene.instance is null.
 */
namespace Vorehalla.Dev;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using UnityEngine;

/// <summary>
/// Dumps every creature the scene knows how to spawn — health, mass,
/// collider size and drop table — and lists what a creature attacks with.
/// </summary>
internal static class CreatureDumper
{
    // Every prefab with a Character, one row each.
    internal static (string File, int Rows) Run()
    {
        var scene = ZNetScene.instance;
        // With no scene there is nothing to read, so the empty path and zero count tell the caller
        // that no file was written.
        if (scene == null) return ("", 0);

        var rows = new List<string>();
        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            var character = prefab.GetComponent<Character>();
            if (character == null) continue;
            rows.Add(Describe(prefab, character));
        }
        // Each row begins with the prefab name, so sorting whole rows orders the file by prefab
        // name.
        rows.Sort();

        // The header names ten columns, in the order Describe writes them.
        var file = PrefabDumper.Write("creatures.csv", "prefab;name;faction;humanoid;health;mass;size_x;size_y;size_z;drops", rows);

        VorehallaPlugin.Log.LogInfo($"Creature dump: {rows.Count} creatures -> {file}");
        return (file, rows.Count);
    }

    // One row: names, health, mass, the collider's size and the drops.
    private static string Describe(GameObject prefab, Character character)
    {
        var body = prefab.GetComponent<Rigidbody>();
        var size = Size(prefab);
        var drops = prefab.GetComponent<CharacterDrop>()?.m_drops;

        // A missing rigidbody or drop table gives an empty field, so every row keeps ten columns.
        // Numbers use "0.##" in the invariant culture, so 200 prints as "200" and 1.5 as "1.5".
        return string.Join(";",
        [
            prefab.name,
            PrefabDumper.Clean(PrefabDumper.LocalizedName(prefab)),
            character.m_faction.ToString(),
            character is Humanoid ? "1" : "0",
            character.m_health.ToString("0.##", CultureInfo.InvariantCulture),
            body != null ? body.mass.ToString("0.##", CultureInfo.InvariantCulture) : "",
            size.x.ToString("0.##", CultureInfo.InvariantCulture),
            size.y.ToString("0.##", CultureInfo.InvariantCulture),
            size.z.ToString("0.##", CultureInfo.InvariantCulture),
            PrefabDumper.Clean(drops != null ? string.Join(",", drops.Select(Drop)) : ""),
        ]);
    }

    // The body's collider, in the prefab's own scale: a capsule is as wide
    // as its diameter.
    private static Vector3 Size(GameObject prefab)
    {
        var collider = prefab.GetComponentInChildren<Collider>(true);
        // A capsule is never reported shorter than its diameter: radius 0.5 and height 0.6 give
        // (1, 1, 1). A collider that is neither a capsule nor a box gives zero.
        var size = collider switch
        {
            CapsuleCollider capsule => new Vector3(capsule.radius * 2f, Mathf.Max(capsule.height, capsule.radius * 2f), capsule.radius * 2f),
            BoxCollider box => box.size,
            _ => Vector3.zero,
        };
        // The local size is scaled by the collider's world scale, so a lossyScale of 2 turns (1,
        // 1, 1) into (2, 2, 2). With no collider, the zero vector is returned as it is.
        return collider != null ? Vector3.Scale(size, collider.transform.lossyScale) : size;
    }

    // "Item min-max chance%", with the flags the table carries.
    private static string Drop(CharacterDrop.Drop drop)
    {
        var name = drop.m_prefab != null ? drop.m_prefab.name : "?";
        // The chance is a fraction, so 0.125 prints as "12.5%", giving for example "Leather 1-2
        // 12.5%".
        var text = $"{name} {drop.m_amountMin}-{drop.m_amountMax} "
                 + (drop.m_chance * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        if (drop.m_onePerPlayer) text += " per player";
        if (drop.m_levelMultiplier) text += " x level";
        return text;
    }

    /// <summary>
    /// What a prefab attacks with: every item it carries or may be given,
    /// with the animation, reach, AI range, interval and damage.
    /// </summary>
    internal static IEnumerable<string> Attacks(string prefabName)
    {
        var scene = ZNetScene.instance;
        var prefab = scene != null ? scene.GetPrefab(prefabName) : null;
        // An unknown name, or no scene at all, yields a single message line and ends the sequence.
        if (prefab == null)
        {
            yield return $"prefab '{prefabName}' not found";
            yield break;
        }

        var humanoid = prefab.GetComponent<Humanoid>();
        if (humanoid == null)
        {
            yield return $"{prefabName}: not a humanoid — it carries no attack items";
            yield break;
        }

        var items = new List<(GameObject Item, string From)>();
        // Skips null lists and null slots, and tags each item with the list it came from.
        void Add(GameObject[] list, string from)
        {
            if (list == null) return;
            foreach (var item in list) if (item != null) items.Add((item, from));
        }
        Add(humanoid.m_defaultItems, "default");
        Add(humanoid.m_randomWeapon, "random weapon");
        Add(humanoid.m_randomShield, "random shield");
        if (humanoid.m_randomSets != null)
            for (var i = 0; i < humanoid.m_randomSets.Length; i++)
                Add(humanoid.m_randomSets[i]?.m_items, $"set {i + 1}");
        if (humanoid.m_unarmedWeapon != null) items.Add((humanoid.m_unarmedWeapon.gameObject, "unarmed"));

        // The count includes an item once for each list it appears in.
        yield return $"{prefabName}: health {humanoid.m_health:0.#}, items {items.Count}";
        foreach (var (item, from) in items)
        {
            var shared = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null)
            {
                yield return $"{item.name} ({from}): no item data";
                continue;
            }
            yield return $"{item.name} ({from}): {Move(shared.m_attack)}, "
                       + $"AI range {shared.m_aiAttackRangeMin:0.##}..{shared.m_aiAttackRange:0.##}, "
                       + $"interval {shared.m_aiAttackInterval:0.##} s, damage {Damage(shared.m_damages)}";
            // The secondary attack is listed only when it names an animation.
            if (!string.IsNullOrEmpty(shared.m_secondaryAttack?.m_attackAnimation))
                yield return $"  secondary: {Move(shared.m_secondaryAttack)}";
        }
    }

    private static string Move(Attack attack)
    {
        if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return "no attack";
        // A count of 3 adds " (1 of 3)"; zero adds nothing.
        var random = attack.m_attackRandomAnimations > 0 ? $" (1 of {attack.m_attackRandomAnimations})" : "";
        return $"'{attack.m_attackAnimation}'{random}, reach {attack.m_attackRange:0.##}";
    }

    // Only the kinds it deals.
    private static string Damage(HitData.DamageTypes d)
    {
        var kinds = new (string Name, float Value)[]
        {
            ("damage", d.m_damage), ("blunt", d.m_blunt), ("slash", d.m_slash), ("pierce", d.m_pierce),
            ("chop", d.m_chop), ("pickaxe", d.m_pickaxe), ("fire", d.m_fire), ("frost", d.m_frost),
            ("lightning", d.m_lightning), ("poison", d.m_poison), ("spirit", d.m_spirit),
        };
        // Only kinds above zero are kept, so blunt 20 with everything else 0 gives "blunt 20", and
        // a weapon with no positive kind gives "none".
        var dealt = kinds.Where(k => k.Value > 0f).Select(k => $"{k.Name} {k.Value:0.#}").ToArray();
        return dealt.Length > 0 ? string.Join(" ", dealt) : "none";
    }
}
