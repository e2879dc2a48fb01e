namespace Vorehalla.Dev;

using UnityEngine;

using Vorehalla.Core;

/// <summary>
/// A predator with its brain, its stomach and its attacks switched
/// off, so it can be looked at properly.
/// </summary>
internal static class PredatorProbe
{
    /// <summary>
    /// Spawns the named prefab five metres in front of the player,
    /// facing them. With <paramref name="still"/> set, the creature is
    /// switched off once its loadout has settled.
    /// </summary>
    public static GameObject Spawn(
        string prefabName, Player player, bool still, out string error)
    {
        error = null;

        var scene = ZNetScene.instance;
        if (scene == null) { error = "no scene — need to be in the world"; return null; }

        var prefab = scene.GetPrefab(prefabName);
        if (prefab == null) { error = $"prefab '{prefabName}' not in scene"; return null; }

        // Five metres ahead of the player and half a metre above the player's own position.
        var spot = player.transform.position + player.transform.forward * 5f + Vector3.up * 0.5f;
        // The reverse of the player's forward, so the creature looks back at the player.
        var facing = Quaternion.LookRotation(-player.transform.forward);

        var instance = UnityEngine.Object.Instantiate(prefab, spot, facing);

        //   still=1   no brain, no stomach, no attacks.
        //   still=0   the full predator, exactly as in real play.
        if (still) Freeze(instance);

        // With still set, nothing is switched off yet at this point; Armed does that a few frames
        // later.
        VorehallaPlugin.Log.LogInfo(
            $"{prefabName}: {(still ? "frozen" : "alive")} spawned at {spot}.");
        return instance;
    }

    /// <summary>
    /// Switches every predator stomach of the given kind on or off,
    /// together with the AI and the attacks of its creature. Returns
    /// how many were found.
    /// </summary>
    public static int Stop<T>(bool go) where T : PredatorStomach
    {
        var count = 0;
        // Finds only active objects, since inactive ones are excluded by default.
        foreach (var gut in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            // AI is searched from the stomach's object downward, so AI sitting above it is left as
            // it is.
            foreach (var ai in gut.GetComponentsInChildren<BaseAI>(true)) ai.enabled = go;
            gut.enabled = go;

            // Attacks are matched by the interface, whatever class implements it.
            foreach (var part in gut.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (part is IPredatorAttack) part.enabled = go;
            }

            // Counts stomachs, not creatures.
            count++;
        }
        return count;
    }

    // No brain, no stomach, no attacks.
    private static void Still(GameObject instance)
    {
        foreach (var ai in instance.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
        foreach (var part in instance.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (part is PredatorStomach || part is IPredatorAttack) part.enabled = false;
        }
    }

    private static void Freeze(GameObject instance)
        => instance.AddComponent<Armed>();

    /// <summary>
    /// Waits for a spawned creature's loadout, puts a weapon in its
    /// hands if it carries one and holds none, then switches it off.
    /// </summary>
    private sealed class Armed : MonoBehaviour
    {
        /// <summary>
        /// The frames left to wait for a loadout.
        /// </summary>
        private int _left = 10;

        private void LateUpdate()
        {
            var humanoid = GetComponent<Humanoid>();
            var items = humanoid != null ? humanoid.GetInventory() : null;
            var armed = items != null && items.GetAllItems().Count > 0;

            // Up to ten frames, so a creature whose loadout settles late
            // is still seen armed.
            if (!armed && --_left > 0) return;

            // The weapon goes into the hands before the creature is switched off.
            if (armed) StandArmed(humanoid);

            Still(gameObject);
            // Removing itself makes this a one-shot.
            Destroy(this);
        }

        // Nothing in hand yet: equip the best weapon it carries.
        private static void StandArmed(Humanoid humanoid)
        {
            // Something already held in either hand is left in place.
            if (humanoid.RightItem != null || humanoid.LeftItem != null) return;
            humanoid.EquipBestWeapon(null, null, null, null);
        }
    }
}
