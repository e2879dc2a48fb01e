using System;
using UnityEngine;

namespace Vorehalla.Core
{
    // Plain Draugr. It is dressed in the Draugr_Ranged model (mesh and materials) for both its
    // body and its corpse. The bones stay its own.
    internal sealed class DraugrCommonStomach : DraugrStomach
    {
        public const string Body = "Draugr_Ranged";

        public override string Title => "Draugr";
        public override Type BellyKind => typeof(Dev.DraugrBelly);

        public override void Prepare(GameObject prefab, ZNetScene scene)
        {
            // A null scene is handled the same way as a missing donor prefab.
            GameObject donor = scene != null ? scene.GetPrefab(Body) : null;
            if (donor == null)
            {
                VorehallaPlugin.Log.LogWarning($"Draugr: prefab '{Body}' not found in scene — body stays its own.");
                return;
            }
            Dress(donor, prefab, "body");
            // Corpse returns null when no ragdoll is found. Dress then warns and leaves that
            // corpse as it is.
            Dress(Corpse(donor), Corpse(prefab), "corpse");
        }

        // The death ragdoll, taken from the death effects in the prefab data
        private static GameObject Corpse(GameObject prefab)
        {
            Character ch = prefab != null ? prefab.GetComponent<Character>() : null;
            EffectList.EffectData[] fx = ch != null && ch.m_deathEffects != null ? ch.m_deathEffects.m_effectPrefabs : null;
            if (fx == null) return null;
            foreach (EffectList.EffectData fd in fx)
            {
                // The first effect that carries a Ragdoll wins. Null entries are skipped.
                if (fd?.m_prefab != null && fd.m_prefab.GetComponent<Ragdoll>() != null) return fd.m_prefab;
            }
            return null;
        }

        // One model out of another: the first mesh found there replaces the first mesh here.
        // Only sharedMesh and materials are copied. The bone set is its own.
        private static void Dress(GameObject from, GameObject to, string what)
        {
            SkinnedMeshRenderer donor = from != null ? from.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            SkinnedMeshRenderer own = to != null ? to.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            // Only the donor must have a mesh. Own may have none, which is logged as 'none'.
            if (donor == null || own == null || donor.sharedMesh == null)
            {
                VorehallaPlugin.Log.LogWarning($"Draugr: could not take {what} " +
                    $"(donor {(donor != null ? "present" : "not found")}, own {(own != null ? "present" : "not found")}) — stays as is.");
                return;
            }
            // Return before logging when already dressed, so running Prepare again changes nothing
            // and logs nothing.
            if (own.sharedMesh == donor.sharedMesh) return;
            string old = own.sharedMesh != null ? own.sharedMesh.name : "none";
            own.sharedMesh = donor.sharedMesh;
            // Materials come with the mesh so they line up with its submeshes.
            own.sharedMaterials = donor.sharedMaterials;
            VorehallaPlugin.Log.LogInfo($"Draugr: {what} taken from '{Body}' — mesh '{old}' -> '{own.sharedMesh.name}', " +
                $"bones {own.bones.Length}, material '{(own.sharedMaterial != null ? own.sharedMaterial.name : "none")}'.");
        }
    }
}
