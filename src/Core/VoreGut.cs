using System.Collections.Generic;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// The swallowed, seen from inside: while enabled, a still copy of each creature the player
    /// swallows stands on the floor of the player's own stomach room until it is digested.
    /// </summary>
    internal sealed class VoreGut : MonoBehaviour
    {
        /// <summary>Whether copies are stood in the room at all.</summary>
        public static bool Enabled { get; set; }

        /// <summary>How far from the room's middle the copies stand, as a share of its radius.</summary>
        const float Ring = 0.45f;

        ZNetView _nview;
        VoreStomach _stomach;
        readonly List<ZDOID> _copies = new List<ZDOID>();

        /// <summary>This player's own id: the owner of the room the copies stand in.</summary>
        public ZDOID Mine => _nview != null && _nview.IsValid() ? _nview.GetZDO().m_uid : ZDOID.None;

        /// <summary>How many copies stand in the room.</summary>
        public int Count
        {
            get
            {
                var count = 0;
                // Counts only copies still found in the scene, not every tracked id.
                foreach (var id in _copies) if (Find(id) != null) count++;
                return count;
            }
        }

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _stomach = GetComponent<VoreStomach>();
        }

        // The room is placed anew when it is rebuilt or follows its owner: the copies go with it.
        void Update()
        {
            if (_copies.Count == 0) return;
            for (int i = 0; i < _copies.Count; i++)
            {
                var go = Find(_copies[i]);
                // Spots follow the list index, so removing a copy shifts the later ones to new
                // spots, and this loop moves them there.
                var spot = Spot(i);
                // A squared distance of 0.25 is half a unit. Smaller drift is left alone, so
                // copies aren't set every frame.
                if (go != null && (go.transform.position - spot).sqrMagnitude > 0.25f) Place(go, spot);
            }
        }

        void OnDestroy() => Empty();

        /// <summary>Stands a still copy of the creature in the room; returns its id, or none.</summary>
        internal ZDOID Copy(Character creature)
        {
            var scene = ZNetScene.instance;
            var view = creature != null ? creature.GetComponent<ZNetView>() : null;
            if (!Enabled || scene == null || Mine == ZDOID.None || view == null || !view.IsValid()) return ZDOID.None;
            var prefab = scene.GetPrefab(view.GetZDO().GetPrefab());
            if (prefab == null) return ZDOID.None;

            var spot = Spot(_copies.Count);
            var copy = Object.Instantiate(prefab, spot, Quaternion.identity);
            Place(copy, spot);
            var body = copy.GetComponent<Character>();
            if (body != null)
            {
                if (creature.GetLevel() > 1) body.SetLevel(creature.GetLevel());
                PredatorStomach.Settle(body);
            }
            var copyView = copy.GetComponent<ZNetView>();
            var id = copyView != null && copyView.IsValid() ? copyView.GetZDO().m_uid : ZDOID.None;
            // Only a copy with a network id is tracked, so only those are moved, counted and
            // removed here.
            if (id != ZDOID.None) _copies.Add(id);
            VorehallaPlugin.Trace($"[gut] copy of {Utils.GetPrefabName(prefab)} stands in the stomach, {Count} there.");
            return id;
        }

        /// <summary>Removes the copy of a creature that was digested.</summary>
        public void Digested(ZDOID id)
        {
            // An id not tracked here is ignored.
            if (!_copies.Remove(id)) return;
            var go = Find(id);
            if (go != null) ZNetScene.instance.Destroy(go);
            VorehallaPlugin.Trace($"[gut] copy {id} digested, {Count} left.");
        }

        /// <summary>Removes every copy.</summary>
        public void Empty()
        {
            foreach (var id in _copies)
            {
                var go = Find(id);
                if (go != null) ZNetScene.instance.Destroy(go);
            }
            _copies.Clear();
        }

        static GameObject Find(ZDOID id) => ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;

        // Where the copy with this index stands: around the room's middle, on its floor.
        Vector3 Spot(int index)
        {
            var style = _stomach != null ? _stomach.Style : new VoreStomachRoom.Style();
            var centre = VoreStomachRoom.CentreFor(Mine);
            // Steps of 137.5 degrees spread successive copies around the ring without lining them
            // up. Index 0 stands forward, 1 at 137.5, 2 at 275. At a radius of 4 the ring lies 1.8
            // from the middle.
            var spot = centre + Quaternion.Euler(0f, index * 137.5f, 0f) * Vector3.forward * (Ring * style.Radius);
            spot.y = VoreStomachRoom.FloorLevel(Mine, style) + 0.05f;
            return spot;
        }

        // Sets both the transform and the body, facing the room's middle.
        void Place(GameObject go, Vector3 spot)
        {
            var middle = VoreStomachRoom.CentreFor(Mine);
            var inward = new Vector3(middle.x - spot.x, 0f, middle.z - spot.z);
            go.transform.position = spot;
            // LookRotation of a zero vector has no direction, so a spot at the very middle keeps
            // its rotation.
            if (inward.sqrMagnitude > 0.0001f) go.transform.rotation = Quaternion.LookRotation(inward);
            var body = go.GetComponent<Character>();
            if (body != null && body.m_body != null) body.m_body.position = spot;
        }
    }
}
