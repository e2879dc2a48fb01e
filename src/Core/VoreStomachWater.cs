using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// The fluid in the stomach room: a tinted pool surface with bubbles of an effect
    /// breaking on it now and then.
    /// </summary>
    internal static class VoreStomachWater
    {
        public static Color  Tint = new Color(0.34f, 0.09f, 0.07f, 1f);
        public static bool   Transparent = true;
        public static float  Depth = 1f;             // how deep the fluid looks: the deeper, the less shows through
        public static string BoilEffect = "fx_tar_bubbles";
        public static float  BoilInterval = 1.2f;    // seconds between new bubbles
        public static int    MaxBubbles = 4;         // alive at once
        public static float  BubbleLife = 3f;        // seconds each one lives

        /// <summary>
        /// Lays the pool under the room's root: an ellipse centred at <paramref name="localCentre"/>,
        /// <paramref name="radius"/> along Z and radius × <paramref name="aspect"/> along X,
        /// in the room's own material tinted with Tint. False with the reason when it cannot.
        /// </summary>
        public static bool Attach(GameObject root, Vector3 localCentre, float radius, float aspect, out string why)
        {
            why = null;
            if (root == null) { why = "no room to pour it into"; return false; }
            // Aspect scales X, so it must be positive just like the radius.
            if (radius <= 0f || aspect <= 0f)
            {
                why = $"the pool has no size (radius {radius:0.##}, aspect {aspect:0.##})";
                return false;
            }
            // This runs before the fluid exists, so the fluid's own renderer cannot be the one
            // picked here.
            var wall = root.GetComponentInChildren<MeshRenderer>();
            if (wall == null || wall.sharedMaterial == null) { why = "the room has no material to tint"; return false; }

            var go = new GameObject("Fluid");
            // Parenting keeps the local transform, so localCentre is in the room's own space.
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = localCentre;
            go.AddComponent<MeshFilter>().sharedMesh = Disc(radius * aspect, radius);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Tinted(wall.sharedMaterial);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var boil = go.AddComponent<Boil>();
            boil.AlongX = radius * aspect;
            boil.AlongZ = radius;
            // With no effect named, the pool still counts as laid. Boil keeps a null Effect and
            // never spawns anything.
            if (string.IsNullOrEmpty(BoilEffect)) return true;
            boil.Effect = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(BoilEffect) : null;
            // A missing prefab only warns, and Attach still returns true.
            if (boil.Effect == null)
                VorehallaPlugin.Log.LogWarning($"Stomach: bubble effect '{BoilEffect}' not found — the fluid won't boil.");
            return true;
        }

        // A flat elliptic disc facing up: a fan from the middle to the rim.
        static Mesh Disc(float alongX, float alongZ)
        {
            const int sectors = 32;
            var verts = new List<Vector3> { Vector3.zero };
            var norms = new List<Vector3> { Vector3.up };
            var uvs = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            var tris = new List<int>();
            for (int s = 0; s < sectors; s++)
            {
                // Each sector steps 2π/32. For example, s = 8 gives π/2, the rim point on +Z.
                float th = (float)s / sectors * Mathf.PI * 2f;
                verts.Add(new Vector3(Mathf.Cos(th) * alongX, 0f, Mathf.Sin(th) * alongZ));
                norms.Add(Vector3.up);
                // The UVs map the ellipse onto the texture's unit circle, so the texture stretches
                // with aspect.
                uvs.Add(new Vector2(0.5f + Mathf.Cos(th) * 0.5f, 0.5f + Mathf.Sin(th) * 0.5f));
                // The order centre, next, current runs clockwise seen from above, so the face
                // shows upward. The modulo joins the last sector back to vertex 1.
                tris.Add(0); tris.Add(1 + (s + 1) % sectors); tris.Add(1 + s);
            }
            var mesh = new Mesh { name = "VH_StomachFluid" };
            mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // A see-through fluid stops more of the light the deeper it is.
        static Material Tinted(Material source)
        {
            // This is a copy, so tinting leaves the room's shared material untouched.
            var m = new Material(source) { name = "VH_StomachFluid" };
            var c = Tint;
            // Alpha is scaled by 1 − e^(−Depth). Depth 1 keeps about 0.63 of Tint's alpha, and a
            // Depth of 0 or below makes the fluid fully clear.
            if (Transparent) c.a *= 1f - Mathf.Exp(-Mathf.Max(0f, Depth));
            // A shader without _Color keeps the source's colour.
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            return m;
        }

        // Lets a bubble break at a random spot of the pool every BoilInterval, at most
        // MaxBubbles at once, each gone after BubbleLife.
        private sealed class Boil : MonoBehaviour
        {
            public GameObject Effect;
            public float AlongX, AlongZ;
            readonly List<GameObject> _alive = new List<GameObject>();
            float _wait;

            void Update()
            {
                // Destroyed bubbles compare equal to null, so expired ones drop out of the count.
                _alive.RemoveAll(b => b == null);
                _wait -= Time.deltaTime;
                if (_wait > 0f) return;
                // The timer restarts even when no bubble is made, so at the cap or with no effect
                // the next try comes one interval later.
                _wait = BoilInterval;
                if (Effect == null || _alive.Count >= MaxBubbles) return;

                // Scaling the unit circle by the semi-axes keeps every bubble inside the ellipse.
                var spot = Random.insideUnitCircle;
                var at = transform.TransformPoint(new Vector3(spot.x * AlongX, 0f, spot.y * AlongZ));
                // Bubbles are parented to the pool, so they follow it and go with it.
                var bubble = Object.Instantiate(Effect, at, Quaternion.identity, transform);
                Object.Destroy(bubble, BubbleLife);
                _alive.Add(bubble);
            }
        }
    }
}
