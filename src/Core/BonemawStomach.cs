using UnityEngine;
using System.Collections.Generic;

namespace Vorehalla.Core;

/// <summary>The Bonemaw: a serpent that swallows with her bite, with her spit taken away.</summary>
internal sealed class BonemawStomach : SerpentStomach
{
    /// <summary>The animation of the attack that is stripped.</summary>
    private const string SpitAnimation = "attack_breath";

    public override string Title => "Bonemaw";

    public override bool Female => true;

    public override string SwallowAnimation => "attack_bite";

    /// <summary>Removes every item whose attack plays the spit from the prefab's default items.</summary>
    public override void Prepare(GameObject prefab, ZNetScene scene)
    {
        // A null prefab or one without a Humanoid or default item list only logs a warning, and
        // nothing is changed.
        Humanoid humanoid = prefab != null ? prefab.GetComponent<Humanoid>() : null;
        if (humanoid == null || humanoid.m_defaultItems == null)
        {
            VorehallaPlugin.Log.LogWarning("Bonemaw: has no items — nothing to strip the spit from.");
            return;
        }

        List<GameObject> kept = new();
        int removed = 0;
        foreach (GameObject item in humanoid.m_defaultItems)
        {
            // Only an item whose attack plays the spit animation is dropped; null items and items
            // without an ItemDrop or attack stay in the list.
            Attack attack = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
            if (attack != null && attack.m_attackAnimation == SpitAnimation) removed++;
            else kept.Add(item);
        }

        // When nothing matched, the array is left untouched instead of being swapped for an equal
        // copy.
        if (removed == 0)
        {
            VorehallaPlugin.Log.LogInfo($"Bonemaw: attack '{SpitAnimation}' not found in her items — nothing to strip.");
            return;
        }

        humanoid.m_defaultItems = kept.ToArray();
        VorehallaPlugin.Log.LogInfo($"Bonemaw: spit '{SpitAnimation}' stripped, items removed {removed}; left {kept.Count}.");
    }

    /// <summary>The serpent's room with a glowing, boiling pool.</summary>
    public override VoreStomachRoom.Style Style
    {
        get
        {
            // Starts from the serpent's base style, so only these four fields differ from it.
            VoreStomachRoom.Style style = base.Style;
            style.WaterTint = new Color(1f, 0.52f, 0.1f, 1f);
            style.WaterDepth = 0.5f;
            style.BoilEvery = 0.4f;
            style.Bubbles = 12;
            return style;
        }
    }
}
