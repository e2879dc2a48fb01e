using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Vorehalla.Dev
{
    /// <summary>A creature's sounds, brought to a circle.</summary>
    internal static class SoundRange
    {
        /// <summary>Holds the quieted copies. Deliberately not the player — it lives as long as the game.</summary>
        private static GameObject _holder;
        /// <summary>Quieted effect prefabs, keyed by the prefab they came from. Built once per size.</summary>
        private static readonly Dictionary<string, GameObject> _quiet = new Dictionary<string, GameObject>();

        /// <summary>
        /// minDistance is held to this share of the circle, maxDistance to the circle itself.
        /// </summary>
        private const float InnerShare = 0.5f;
        /// <summary>
        /// A spatialBlend below this counts as not fully 3D.
        /// </summary>
        private const float Solid      = 0.999f;

        /// <summary>
        /// Reaches the edge of every sound a prefab makes: its own AudioSources, the sound
        /// lists its components spawn, its footsteps and its animation events.
        /// </summary>
        public static void Cap(GameObject who, float metres, string title)
        {
            // A null object is ignored without logging.
            if (who == null) return;
            var cap = who.GetComponent<SoundCap>();
            // An existing marker is reused, so repeated calls keep one component and the last
            // metres wins.
            if (cap == null) cap = who.AddComponent<SoundCap>();
            cap.Metres = metres;

            var body = 0;
            // Body sources are edited in place on this object, whereas list and step prefabs are
            // replaced by copies.
            foreach (var source in who.GetComponentsInChildren<AudioSource>(true))
                if (Hush(source, metres, title + " / on body '" + Path(source.transform, who.transform) + "'")) body++;

            var lists = Lists(who, metres, title);
            var steps = Steps(who, metres, title);
            // Animated only counts and logs; nothing is changed there.
            var plays = Animated(who, metres, title);
            VorehallaPlugin.Log.LogInfo(
                "Sound: " + title + " — " + (metres > 0
                    ? "circle " + metres.ToString("0.#") + " m"
                    : "no circle, just bringing to silence") + ": on body " + body + ", "
                + "in effect lists " + lists + ", in footsteps " + steps + ", "
                + "in animation events " + plays + " (these are swapped on the fly).");
        }

        /// <summary>
        /// What a vanilla creature hears at — the widest maxDistance its own sounds come to,
        /// body or list. Zero when there is no reference to measure against.
        /// </summary>
        public static float Measure(GameObject reference, string title)
        {
            if (reference == null)
            {
                VorehallaPlugin.Log.LogWarning("Sound: nothing to measure against — '" + title + "' not found in scene. No circle, but sounds will still be brought to silence.");
                return 0f;
            }
            var widest = 0f;
            // Inactive children and effect-list prefabs are included. With no sources the result
            // is 0, the same as having no reference.
            foreach (var source in Sources(reference))
                if (source.maxDistance > widest) widest = source.maxDistance;
            VorehallaPlugin.Log.LogInfo("Sound: measurement from '" + title + "' — " + widest.ToString("0.#") + " m.");
            return widest;
        }

        /// <summary>
        /// Every AudioSource a prefab makes: its own, and what its sound lists would spawn.
        /// </summary>
        private static IEnumerable<AudioSource> Sources(GameObject who)
        {
            foreach (var source in who.GetComponentsInChildren<AudioSource>(true))
                if (source != null) yield return source;

            // Null entries, such as missing scripts, are skipped.
            foreach (var component in who.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Exact type match only; arrays of EffectList and fields of derived types are
                    // not read.
                    if (field.FieldType != typeof(EffectList)) continue;
                    var list = field.GetValue(component) as EffectList;
                    if (list?.m_effectPrefabs == null) continue;
                    foreach (var entry in list.m_effectPrefabs)
                    {
                        if (entry?.m_prefab == null) continue;
                        foreach (var source in entry.m_prefab.GetComponentsInChildren<AudioSource>(true))
                            if (source != null) yield return source;
                    }
                }
            }
        }

        /// <summary>
        /// A prefab spawned by an animation event, at a circle. Hands back a quiet copy,
        /// or the original if nothing in it is loud enough.
        /// </summary>
        public static GameObject Quiet(GameObject prefab, float metres)
        {
            // The original comes back when none of its sources needs changing.
            if (prefab == null || !Beyond(prefab, metres)) return prefab;
            return Quieten(prefab, metres, "from animation event") ?? prefab;
        }

        /// <summary>
        /// Swaps a sound list's prefabs for quiet copies. Reads every EffectList field by
        /// reflection rather than by type.
        /// </summary>
        private static int Lists(GameObject who, float metres, string title)
        {
            var done = 0;
            foreach (var component in who.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.FieldType != typeof(EffectList)) continue;
                    var list = field.GetValue(component) as EffectList;
                    done += Trim(list, metres, title + " / " + component.GetType().Name + "." + field.Name);
                }
            }
            return done;
        }

        /// <summary>
        /// A list whose entries are new rather than edits, so a shared EffectData is never
        /// changed under another owner.
        /// </summary>
        private static int Trim(EffectList list, float metres, string what)
        {
            var effects = list?.m_effectPrefabs;
            if (effects == null || effects.Length == 0) return 0;

            // Entries are copied by reference. Only changed slots get new EffectData, and the
            // array is swapped only if something changed.
            var next = new EffectList.EffectData[effects.Length];
            var done = 0;
            for (var i = 0; i < effects.Length; i++)
            {
                var entry = effects[i];
                next[i] = entry;
                if (entry?.m_prefab == null || !Beyond(entry.m_prefab, metres)) continue;

                var quiet = Quieten(entry.m_prefab, metres, what);
                if (quiet == null) continue;
                // Any EffectData field not copied here falls back to its default on the
                // replacement entry.
                next[i] = new EffectList.EffectData
                {
                    m_prefab                  = quiet,
                    m_enabled                 = entry.m_enabled,
                    m_variant                 = entry.m_variant,
                    m_attach                  = entry.m_attach,
                    m_follow                  = entry.m_follow,
                    m_inheritParentRotation   = entry.m_inheritParentRotation,
                    m_inheritParentScale      = entry.m_inheritParentScale,
                    m_multiplyParentVisualScale = entry.m_multiplyParentVisualScale,
                    m_randomRotation          = entry.m_randomRotation,
                    m_scale                   = entry.m_scale,
                    m_childTransform          = entry.m_childTransform,
                };
                done++;
            }
            if (done > 0) list.m_effectPrefabs = next;
            return done;
        }

        /// <summary>
        /// Every step effect a creature walks with: each prefab it would spawn is swapped
        /// for a quiet copy.
        /// </summary>
        private static int Steps(GameObject who, float metres, string title)
        {
            var done = 0;
            foreach (var steps in who.GetComponentsInChildren<FootStep>(true))
            {
                if (steps?.m_effects == null) continue;
                foreach (var effect in steps.m_effects)
                {
                    if (effect?.m_effectPrefabs == null) continue;
                    // Same copy-then-swap rule as Trim: an untouched step keeps its original
                    // array.
                    var next = new GameObject[effect.m_effectPrefabs.Length];
                    var edited = false;
                    for (var i = 0; i < effect.m_effectPrefabs.Length; i++)
                    {
                        var prefab = effect.m_effectPrefabs[i];
                        next[i] = prefab;
                        if (prefab == null || !Beyond(prefab, metres)) continue;
                        var quiet = Quieten(prefab, metres, title + " / step '" + effect.m_name + "'");
                        if (quiet == null) continue;
                        next[i] = quiet;
                        edited = true;
                        done++;
                    }
                    if (edited) effect.m_effectPrefabs = next;
                }
            }
            return done;
        }

        /// <summary>
        /// The one that cannot be edited in place: an animation's sound is a GameObject an
        /// event spawns. Its audio sources are only listed here; each is swapped for a quiet
        /// copy as it is spawned.
        /// </summary>
        private static int Animated(GameObject who, float metres, string title)
        {
            var done = 0;
            foreach (var animator in who.GetComponentsInChildren<Animator>(true))
            {
                var controller = animator != null ? animator.runtimeAnimatorController : null;
                if (controller == null) continue;
                foreach (var clip in controller.animationClips)
                {
                    if (clip == null) continue;
                    foreach (var evt in clip.events)
                    {
                        var spawns = evt.objectReferenceParameter as GameObject;
                        if (spawns == null) continue;
                        foreach (var source in spawns.GetComponentsInChildren<AudioSource>(true))
                        {
                            if (source == null) continue;
                            done++;
                            VorehallaPlugin.Log.LogInfo(
                                "Sound: " + title + " / from clip '" + clip.name + "' (" + evt.functionName + ") — "
                                + "'" + spawns.name + "' " + source.minDistance.ToString("0.#") + ".." + source.maxDistance.ToString("0.#") + " m / "
                                + source.rolloffMode + (Loud(source, metres) ? " — beyond the circle, swapping on the fly." : " — already within the circle."));
                        }
                    }
                }
            }
            return done;
        }

        private static bool Beyond(GameObject prefab, float metres)
        {
            foreach (var source in prefab.GetComponentsInChildren<AudioSource>(true))
                if (source != null && Loud(source, metres)) return true;
            return false;
        }

        private static bool Loud(AudioSource source, float metres)
        {
            // With a 40 m circle, a source is loud if max is over 40 or min is over 20. With no
            // circle, only a flat blend, a logarithmic rolloff or a non-silent custom edge make it
            // loud.
            return (metres > 0 && (source.maxDistance > metres || source.minDistance > metres * InnerShare))
                || source.spatialBlend < Solid
                || source.rolloffMode == AudioRolloffMode.Logarithmic
                || NotSilent(source);
        }

        /// <summary>Custom keeps whatever its curve last says.</summary>
        private static bool NotSilent(AudioSource source)
        {
            if (source.rolloffMode != AudioRolloffMode.Custom) return false;
            var curve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
            return curve != null && curve.length > 0 && curve.Evaluate(1f) > 0.001f;
        }

        /// <summary>A copy parked under an inactive holder, so its AudioSources never run there.</summary>
        private static GameObject Quieten(GameObject prefab, float metres, string what)
        {
            // Keyed by name and metres rounded to 0.1, so 12.34 and 12.3 share a copy, as do
            // different prefabs with the same name.
            var key = prefab.name + "@" + metres.ToString("0.#");
            // A destroyed copy compares equal to null and is rebuilt.
            if (_quiet.TryGetValue(key, out var done) && done != null) return done;
            if (_holder == null)
            {
                _holder = new GameObject("VH_QuietSfx");
                // The holder is made inactive before anything is parented to it, so copies never
                // wake or play on awake. DontDestroyOnLoad keeps them across scene loads.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            var copy = UnityEngine.Object.Instantiate(prefab, _holder.transform);
            // Instantiate appends "(Clone)"; the original name is restored.
            copy.name = prefab.name;
            foreach (var source in copy.GetComponentsInChildren<AudioSource>(true))
                Hush(source, metres, what + " / '" + prefab.name + "'");
            _quiet[key] = copy;
            return copy;
        }

        private static bool Hush(AudioSource source, float metres, string what)
        {
            // A source that is not loud is left untouched and is not counted.
            if (source == null || !Loud(source, metres)) return false;
            var was     = source.maxDistance;
            var wasFrom = source.minDistance;
            var rolloff = source.rolloffMode;
            var blend   = source.spatialBlend;
            var wasFlat = blend < Solid;
            // Forced fully 3D first, so the distance limits below actually govern it.
            if (wasFlat) source.spatialBlend = 1f;

            if (metres > 0)
            {
                // Limits are only ever lowered. A 40 m circle caps min at 20 and max at 40.
                if (source.minDistance > metres * InnerShare) source.minDistance = metres * InnerShare;
                if (source.maxDistance > metres) source.maxDistance = metres;
            }

            // Linear reaches zero at maxDistance, whereas logarithmic does not. A custom curve is
            // handled through its last key instead.
            if (source.rolloffMode == AudioRolloffMode.Logarithmic) source.rolloffMode = AudioRolloffMode.Linear;
            else if (source.rolloffMode == AudioRolloffMode.Custom) Silence(source);

            // The log shows the old min..max and rolloff against the new.
            VorehallaPlugin.Log.LogInfo(Change(what, wasFrom, was, rolloff, source)
                + (wasFlat ? ", and spatial blend raised from " + blend.ToString("0.##") + " to 1" : "") + ".");
            return true;
        }

        /// <summary>
        /// Custom's range is the curve, so maxDistance is only where it is clamped. A curve
        /// whose last key is not silent has that key dropped to zero and its tangents flattened.
        /// </summary>
        private static void Silence(AudioSource source)
        {
            var curve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
            if (curve == null || curve.length == 0) return;
            var last = curve.length - 1;
            var key  = curve[last];
            // An edge already at or below 0.001 is left as it is.
            if (key.value <= 0.001f) return;
            key.value      = 0f;
            key.inTangent  = 0f;
            key.outTangent = 0f;
            // MoveKey keeps the key's time, and the edited curve is written back to the source.
            curve.MoveKey(last, key);
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, curve);
        }

        private static string Change(string what, float from, float to, AudioRolloffMode mode, AudioSource source)
        {
            return "Sound: " + what + " — " + from.ToString("0.#") + ".." + to.ToString("0.#") + " m / " + mode
                + " -> " + source.minDistance.ToString("0.#") + ".." + source.maxDistance.ToString("0.#") + " m / " + source.rolloffMode;
        }

        private static string Path(Transform node, Transform root)
        {
            if (node == null || node == root) return "";
            var parts = new List<string>();
            for (var step = node; step != null && step != root; step = step.parent) parts.Add(step.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }
    }
}
