using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Vorehalla.Core
{
    /// <summary>
    /// The predator's inner chamber: a lumpy sac built high above the clouds, where a swallowed
    /// player is kept, digested, and from which they can break out again.
    /// </summary>
    internal static class VoreStomachRoom
    {
        /// <summary>
        /// Room centres sit at this height, so everything within a room's reach lies above Sky and
        /// counts as swallowed.
        /// </summary>
        public const float Altitude = 9000f;
        /// <summary>Above the cloud deck; a Y above this counts as being inside a belly.</summary>
        public const float Sky = 3000f;

        /// <summary>
        /// The root being built; it is set only while Build runs.
        /// </summary>
        static GameObject _raising;
        /// <summary>
        /// Where the player is held after a move, and until when; RoomKeeper.Update applies it.
        /// </summary>
        static Vector3 _pinAt;
        static float _pinUntil;
        /// <summary>
        /// The point to return to outside the chamber, recorded only when entering from outside.
        /// </summary>
        static Vector3 _returnPos;
        static Quaternion _returnRot;
        static bool _hasReturn;

        public static bool Exists => Mine != null;
        public static Vector3 Center => Mine != null ? Mine.Centre : _anchor;

        /// <summary>
        /// The shape of the room as it actually exists. Binding questions ask this, not the
        /// settings: the person's saved config can name a room that was never built.
        /// </summary>
        public static Style Here => (Mine ?? (Player.m_localPlayer != null
            ? RoomAt(Player.m_localPlayer.transform.position)
            : null))?.Size
            ?? Style.Current();

        static Room Mine
        {
            // A room whose root has been destroyed counts as absent, since Unity's destroyed
            // objects compare equal to null.
            get { return _rooms.TryGetValue(Owner, out var r) && r.Root != null ? r : null; }
        }

        // The chamber whose space a point is in, mine or anyone's.
        static Room RoomAt(Vector3 at)
        {
            // The cheap height test comes first, because no room can hold a point below Sky.
            if (!Swallowed(at)) return null;
            // If rooms overlap, the first one the dictionary yields wins.
            foreach (var r in _rooms.Values)
                if (r.Root != null && r.Holds(at)) return r;
            return null;
        }

        static Vector3? Recorded(ZDOID predator)
        {
            // The ZDO is the network record, so a predator not spawned on this peer still has a
            // position.
            if (predator == ZDOID.None || ZDOMan.instance == null) return null;
            var z = ZDOMan.instance.GetZDO(predator);
            return z == null ? (Vector3?)null : z.GetPosition();
        }

        /// <summary>
        /// Drags the owner's room toward the predator once it has drifted further than
        /// FollowWithin, and records the new centre on the predator's sync record.
        /// </summary>
        public static void Follow(ZDOID owner, Vector3 predator)
        {
            // A FollowWithin of zero or less turns following off.
            if (owner == ZDOID.None || FollowWithin <= 0f) return;
            var here = CentreFor(owner);
            var flat = new Vector3(predator.x - here.x, 0f, predator.z - here.z);
            // Compared squared: with 25 m, the room stays put until the predator is 25 m or more
            // away horizontally.
            if (flat.sqrMagnitude < FollowWithin * FollowWithin) return;    // still close enough
            // The room moves by the whole flat offset, so its centre lands straight above the
            // predator. Its height never changes.
            Shift(owner, here, flat);
            VoreSync.For(owner)?.SetCentre(here + flat);
        }

        /// <summary>
        /// Moves the owner's room onto the centre the owner's sync record tells, so every peer
        /// sees the room in the same place.
        /// </summary>
        public static void Align(ZDOID owner, Vector3 told)
        {
            if (owner == ZDOID.None) return;
            var here = CentreFor(owner);
            var shift = new Vector3(told.x - here.x, 0f, told.z - here.z);
            // Less than 1 m apart counts as aligned.
            if (shift.sqrMagnitude < 1f) return;                  // already there

            Shift(owner, here, shift);
            VorehallaPlugin.Trace($"[stomach] camera aligned with owner's: shift {shift.magnitude:0.#} m");
        }

        // Everything of one room is moved together, here and only here: the root, its anchor,
        // the local player if inside, and the graves and corpses lying in it.
        static void Shift(ZDOID owner, Vector3 centre, Vector3 shift)
        {
            // Graves and corpses are gathered before _centres moves. Both search around
            // CentreFor(owner), which reads _centres, so gathering afterwards would look at the
            // new spot and miss what lies in the old one.
            var graves = Graves(owner);
            var corpses = Corpses(owner);
            _centres[owner] = centre + shift;

            if (_rooms.TryGetValue(owner, out var room) && room.Root != null)
            {
                var me = Player.m_localPlayer;
                // Tested before the root moves, because Holds measures from the root's current
                // position.
                var inside = me != null && room.Holds(me.transform.position);
                room.Root.transform.position += shift;
                room.Anchor += shift;
                // Move also pins the player at the new spot for PinSeconds.
                if (inside) Move(me, me.transform.position + shift);
            }
            foreach (var grave in graves) Place(grave, grave.transform.position + shift);
            foreach (var corpse in corpses) Place(corpse, corpse.transform.position + shift);
            VorehallaPlugin.Trace($"[stomach] camera shifted by {shift.magnitude:0.#} m");
        }

        /// <summary>
        /// Where that predator's room is: the remembered centre, else the one on the predator's
        /// sync record, else the predator's position lifted to Altitude.
        /// </summary>
        public static Vector3 CentreFor(ZDOID predator)
        {
            // With no predator, the fallback point (0, Altitude, 0) is used.
            if (predator == ZDOID.None) return _anchor;

            var sync = VoreSync.For(predator);

            if (_centres.TryGetValue(predator, out var c))
            {
                sync?.SetCentre(c);     // mirror the remembered point onto the sync record
                return c;
            }

            // A peer that is not the owner reads the point off the sync record.
            if (sync != null && !sync.Owner && sync.TryCentre(out var told))
            {
                _centres[predator] = told;
                return told;
            }

            var scene = ZNetScene.instance;
            var go = scene != null ? scene.FindInstance(predator) : null;
            // Not stored, so a later call tries again once the predator appears.
            if (go == null) return _anchor;                // not seen
            var p = go.transform.position;

            // Only X and Z come from the predator; the height is always Altitude.
            var centre = new Vector3(p.x, Altitude, p.z);
            _centres[predator] = centre;
            sync?.SetCentre(centre);
            return centre;
        }
        #region Mesh

        // Rolls a point about Z by the given degrees.
        internal static Vector3 Rolled(Vector3 point, float turn)
              => Mathf.Abs(turn) < 0.001f ? point : Quaternion.AngleAxis(turn, Vector3.forward) * point;

        /// <summary>
        /// How far the room reaches above its own centre once it has been rolled.
        /// </summary>
        internal static float HalfHeight(float radius, float stretch, float turn)
        {
            // a is the horizontal semi-axis and b the vertical one, both at least 0.01.
            var a = Mathf.Max(0.01f, radius);
            var b = Mathf.Max(0.01f, radius * stretch);
            var s = Mathf.Sin(turn * Mathf.Deg2Rad);
            var c = Mathf.Cos(turn * Mathf.Deg2Rad);
            // This is the highest point of an ellipse with semi-axes a (along X) and b (along Y)
            // rolled about Z; lumps and pole lift are not counted. With Radius 1 and Stretch 1.5
            // it gives 1.5 with no roll, about 1.27 at 45° and 1 at 90°.
            return Mathf.Sqrt(a * a * s * s + b * b * c * c);
        }

        /// <summary>
        /// The horizontal cross-section of the rolled room at the given height: its half-widths
        /// along X and Z, and how far along X its middle is shifted.
        /// </summary>
        static void Section(float height,
                        out float alongX, out float alongZ, out float shiftX)
        {
            // Reads the global settings, so it describes the shape Build is making now, not the
            // Size of a room already built.
            var a = Mathf.Max(0.01f, Radius);
            var b = Mathf.Max(0.01f, Radius * Stretch);
            var s = Mathf.Sin(Turn * Mathf.Deg2Rad);
            var c = Mathf.Cos(Turn * Mathf.Deg2Rad);

            // Solves the rolled ellipsoid at a fixed height h. Unrolling a point (x, h) by Turn
            // and putting it into x²/a² + y²/b² + z²/a² = 1 gives A·x² + B·x + C + z²/a² = 1, with
            // A, B and C as below.
            var k1 = 1f / (a * a);
            var k2 = 1f / (b * b);
            var A = c * c * k1 + s * s * k2;
            var B = height * 2f * s * c * (k1 - k2);
            var C = height * height * (s * s * k1 + c * c * k2);
            // Completing the square gives A·(x + B/2A)² + z²/a² = d. d is kept above zero, so a
            // height at or past the top gives a tiny section instead of a NaN from a negative
            // root. Example with no roll, Radius 1, Stretch 1.5 and height -1.2: d = 1 - 1.44/2.25
            // = 0.36, so both half-widths come out at 0.6.
            var d = Mathf.Max(0.0001f, 1f - C + B * B / (4f * A));
            alongX = Mathf.Sqrt(d / A);
            alongZ = a * Mathf.Sqrt(d);
            // The middle of the section sits at x = -B/2A. B carries sin·cos, so with no roll it
            // is zero and the section is centred.
            shiftX = -B / (2f * A);
            // The raised pole tip widens the section when the room is rolled.
            alongX += Radius * Stretch * Mathf.Max(0f, PoleLift) * Mathf.Abs(s);
        }
        // Sits a fraction of the interior's height below its centre, measured across the rotation.
        static float FloorY =>
            -HalfHeight(Radius, Stretch, Turn) * Mathf.Clamp(FloorDepth, 0f, 0.98f);

        /// <summary>
        /// The own floor level of ANY predator's room, mine or not. With no room built there
        /// is nothing to read the level from, so the chosen shape stands in.
        /// </summary>
        public static float FloorLevel(ZDOID predator, Style style)
        {
            // A built room answers from its own Size and centre; otherwise the given style (or the
            // defaults) and the looked-up centre are used.
            bool built = _rooms.TryGetValue(predator, out var r) && r.Root != null;
            var size = built ? r.Size : (style ?? new Style());
            float centreY = built ? r.Centre.y : CentreFor(predator).y;
            // The same formula as Room.FloorY. With the defaults and a centre at 9000 this gives
            // 9000 - 1.5 × 0.8 = 8998.8.
            return centreY - size.HalfUp * Mathf.Clamp(size.FloorDepth, 0f, 0.98f);
        }

        /// <summary>
        /// Builds the chamber for the current predator, tearing down an existing one first.
        /// Returns false with the reason why it could not be built.
        /// </summary>
        public static bool Build(out string error) => Build(CentreFor(Owner), out error);
        /// <summary>
        /// Builds around an explicit centre.
        /// </summary>
        public static bool Build(Vector3 centre, out string error) => Build(centre, null, out error);

        /// <summary>
        /// With a style, its values are copied into the global settings first and stay there. With
        /// null, the current settings are used. It fails when there is no scene or no usable
        /// material, and both checks come before anything is torn down.
        /// </summary>
        public static bool Build(Vector3 centre, Style style, out string error)
        {
            error = null;
            // The style goes in BEFORE the global shape is read.
            style?.Apply();
            var scene = ZNetScene.instance;
            if (scene == null)
            {
                error = "no scene yet, need to be in the world";
                return false;
            }
            // Reads MaterialFrom, MaterialNamed and Tint, which is why the style has to be applied
            // before this call.
            var mat = FindMaterial(scene, out error);
            if (mat == null) return false;

            // Only the current owner's own room is torn down here; other predators' rooms stay in
            // _rooms.
            if (Mine != null) Dismantle(Mine, "rebuilding");

            var home = new Room { Owner = VoreStomachRoom.Owner, Anchor = centre };
            // The Build helpers parent their parts to _raising. It must be set before they run and
            // is cleared once the room is handed to its keeper.
            _raising = new GameObject("VH_StomachRoom");
            _raising.transform.position = centre;
            // Kept across scene loads; the room goes away only through Dismantle.
            Object.DontDestroyOnLoad(_raising);

            BuildShell(mat, home);
            if (Shroud) BuildShroud(mat);
            if (KeepFloor) BuildFloor(mat);
            if (Water) BuildWater();
            if (Lit) BuildLight();
            home.Root = _raising;
            // The snapshot is taken after style.Apply, so it matches what the helpers just built.
            // The globals stay as Apply left them.
            home.Size = Style.Current();      // what THIS room is built from
            _raising.AddComponent<RoomKeeper>().Home = home;
            _raising = null;

            // Rooms are keyed by owner, so a later build for the same owner replaces this entry.
            _rooms[home.Owner] = home;

            VorehallaPlugin.Log.LogInfo($"Stomach: {Kind}, radius {Radius:0.#}, stretch {Stretch:0.##}, " +
                $"turn {Turn:0.#}°, " +
                $"segments {Segments}, lumpiness {Lumpiness:0.##} at speed {LumpSpeed:0.##}, " +
                $"pole tip raised by {PoleLift:0.##}, core {PoleSpan:0.##}° " +
                $"with rounding {PoleRound:0.#}°, " +
                $"floor {(KeepFloor ? "yes" : "no")}, light {(Lit ? LightIntensity.ToString("0.##") : "no")}, " +
                $"liquid {(Water ? $"at level {WaterLevel:0.##}" : "no")}, " +
                $"centre {centre}, total rooms {_rooms.Count}." +
                $" Colours: walls {Say(Tint)}, fluid {Say(VoreStomachWater.Tint)} " +
                $"({(VoreStomachWater.Transparent ? "transparent" : "opaque")}), ambient {Say(Ambient)}, sun {Say(SunReplacement)}, lamp {Say(LightColor)}.");
            return true;
        }

        static string Say(Color c) => $"{c.r:0.##} {c.g:0.##} {c.b:0.##}";

        // Lumpiness modulates the radius with a slow, deterministic wave so that the shell
        // visibly "breathes" rather than standing as a static blob.
        static void BuildShell(Material material, Room home)
        {
            // At least 8 rings around and 4 sectors from pole to pole. The default 48 segments
            // give 48 × 24, which means 49 × 25 = 1225 vertices and 2304 triangles.
            var rings = Mathf.Max(8, Segments);
            var sectors = Mathf.Max(4, Segments / 2);

            // One extra column and row: the seam and the poles get duplicate vertices, so U and V
            // run 0 to 1 without wrapping.
            var verts = new List<Vector3>((rings + 1) * (sectors + 1));
            var norms = new List<Vector3>(verts.Capacity);
            var uvs   = new List<Vector2>(verts.Capacity);
            var tris  = new List<int>(rings * sectors * 6);

            var unitDirs = new List<Vector3>(verts.Capacity);
            var angles   = new List<Vector2>(verts.Capacity);

            for (int j = 0; j <= sectors; j++)
            {
                float v   = (float)j / sectors;
                float pol = v * Mathf.PI;
                for (int i = 0; i <= rings; i++)
                {
                    float u   = (float)i / rings;
                    float azi = u * Mathf.PI * 2f;

                    var rawDir = new Vector3(
                        Mathf.Sin(pol) * Mathf.Cos(azi),
                        Mathf.Cos(pol),
                        Mathf.Sin(pol) * Mathf.Sin(azi));
                    // The boxed direction is also kept for the animator, so a Box keeps its
                    // straight edges while the lumps move.
                    var dir = Kind == Shape.Box ? Boxed(rawDir) : rawDir;
                    unitDirs.Add(dir);
                    angles.Add(new Vector2(azi, pol));

                    var p = Place(dir, azi, pol, 0f);                             // initial bake

                    verts.Add(p);
                    // Normals point toward the centre, since the shell is seen from inside.
                    norms.Add(-p.normalized);
                    // V is halved because pole to pole spans π while the way around spans 2π.
                    uvs.Add(new Vector2(u * Tiling, v * Tiling * 0.5f));
                }
            }

            int stride = rings + 1;
            for (int j = 0; j < sectors; j++)
                for (int i = 0; i < rings; i++)
                {
                    int a = j * stride + i;
                    int b = a + stride;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                }

            var mesh = new Mesh { name = "VH_StomachShell" };
            // 16-bit indices reach 65535. Above 65000 vertices the 32-bit format is used; the
            // default 1225 stays at 16 bits.
            mesh.indexFormat = verts.Count > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            var go = new GameObject("Shell");
            go.transform.SetParent(_raising.transform, false);
            go.AddComponent<VoreStomachWalls>().Owner = Owner;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            // TwoSided lets the shell cast shadows whichever side the light comes from.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;

            var col = go.AddComponent<MeshCollider>();
            col.sharedMesh = SmoothShell(ColliderMargin);   // a smooth solid, not the lumpy visible mesh
            // Non-convex, so the collider is a hollow surface the player stands inside; a convex
            // hull would be solid throughout.
            col.convex = false;

            // With no motion or no lumps, the time-zero bake stays as it is and no animator runs.
            if (LumpSpeed > 0f && Lumpiness > 0f)
            {
                var anim = go.AddComponent<ShellAnimator>();
                anim.Setup(mesh, unitDirs.ToArray(), angles.ToArray(), home);
            }

            VorehallaPlugin.Trace($"[stomach] shell: vertices {verts.Count}, triangles {tris.Count / 3}");
        }

        // classic core sphere + wave lump influence, with the pole lift along Y
        static Vector3 Place(Vector3 dir, float azimuth, float polar, float time)
            => Place(dir, azimuth, polar, time, Radius, Stretch, Turn, Lumpiness, PoleLift, PoleSpan, PoleRound);

        static Vector3 Place(Vector3 dir, float azimuth, float polar, float time,
                             float radius, float stretch, float turn, float lumpiness,
                             float poleLift, float poleSpan, float poleRound)
        {
            // The bracket stays within ±1 (0.6 + 0.4), so each vertex lies between 1 - lumpiness
            // and 1 + lumpiness times its radius; the default 0.3 gives 0.7 to 1.3.
            var lump = 1f + lumpiness * (
                Mathf.Sin(azimuth * 3f + time * 0.7f) * Mathf.Sin(polar * 4f - time * 0.5f) * 0.6f +
                Mathf.Sin(azimuth * 5f + 1.7f - time * 0.4f) * Mathf.Sin(polar * 2f - time * 0.9f) * 0.4f);
            // The surface is shaped first and rolled as a whole afterwards.
            float yOffset = radius * stretch * Lift(polar, poleLift, poleSpan, poleRound);
            return Rolled(
                new Vector3(dir.x * radius * lump,
                            dir.y * radius * stretch * lump + yOffset,
                            dir.z * radius * lump),
                turn);
        }

        // How far the surface is pulled out along Y near either pole: the full lift within
        // `span` degrees of the pole, fading out smoothly over the next `round` degrees.
        static float Lift(float polar, float lift, float span, float round)
        {
            // A lift of zero or less adds no offset anywhere.
            if (lift <= 0f) return 0f;
            var edge = Mathf.Min(polar, Mathf.PI - polar);            // 0 at either pole, π/2 at the rim
            var spanRad = Mathf.Max(0f, span) * Mathf.Deg2Rad;
            float smooth;
            if (edge <= spanRad)
            {
                smooth = lift;
            }
            else
            {
                var roundRad = Mathf.Max(0f, round) * Mathf.Deg2Rad;
                // With no rounding, the lift stops sharply at the edge of the core.
                if (roundRad <= 0f) return 0f;
                // Example: with span 0.02° and round 12°, a vertex 6° from the pole has t ≈ 0.5
                // and keeps half the lift.
                var t = (edge - spanRad) / roundRad;                  // 0 at the end of the core, 1 past the rounding
                if (t >= 1f) return 0f;
                smooth = lift * (1f - Mathf.SmoothStep(0f, 1f, t));
            }
            return polar <= Mathf.PI * 0.5f ? smooth : -smooth;       // up at the top pole, down at the bottom one
        }

        /// <summary>
        /// A second, smooth membrane in the belly's own shape, drawn beyond the wall.
        /// </summary>
        static void BuildShroud(Material material)
        {
            // A fixed, low vertex count, since the shroud has no collider and no animation. It is
            // at least 1.5 radii across (3 by default) and centred on the room's own centre.
            const int rings = 16, sectors = 8;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs   = new List<Vector2>();
            var tris  = new List<int>();
            // Beyond the wall's surface, centred on the room's own centre.
            var scale = Radius * Mathf.Max(1.5f, ShroudScale);

            for (int j = 0; j <= sectors; j++)
            {
                float v   = (float)j / sectors;
                float pol = v * Mathf.PI;
                for (int i = 0; i <= rings; i++)
                {
                    float u   = (float)i / rings;
                    float azi = u * Mathf.PI * 2f;
                    float pinch = scale * Stretch * Lift(pol, PoleLift, PoleSpan, PoleRound);
                    var pos = Rolled(new Vector3(
                        Mathf.Sin(pol) * Mathf.Cos(azi) * scale,
                        Mathf.Cos(pol) * scale * Stretch + pinch,
                        Mathf.Sin(pol) * Mathf.Sin(azi) * scale), Turn);
                    verts.Add(pos);
                    norms.Add(-pos.normalized);
                    uvs.Add(new Vector2(u * Tiling, v * Tiling * 0.5f));
                }
            }
            int stride = rings + 1;
            for (int j = 0; j < sectors; j++)
                for (int i = 0; i < rings; i++)
                {
                    int a = j * stride + i, b = a + stride;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                }

            var mesh = new Mesh { name = "VH_StomachShroud" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            var go = new GameObject("Shroud");
            go.transform.SetParent(_raising.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;                 // the belly's look
            // With no shadows the outer membrane does not darken the room.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// <summary>
        /// The collision shape: built like the shell but at time zero and without lumps, scaled by
        /// margin, with normals recomputed rather than set inward.
        /// </summary>
        static Mesh SmoothShell(float margin)
        {
            var rings = 24; var sectors = 12;
            var verts = new List<Vector3>();
            var tris  = new List<int>();
            for (int j = 0; j <= sectors; j++)
            {
                float v = (float)j / sectors, pol = v * Mathf.PI;
                for (int i = 0; i <= rings; i++)
                {
                    float u = (float)i / rings, azi = u * Mathf.PI * 2f;
                    var dir = new Vector3(
                        Mathf.Sin(pol) * Mathf.Cos(azi),
                        Mathf.Cos(pol),
                        Mathf.Sin(pol) * Mathf.Sin(azi));
                    var sphereish = Kind == Shape.Box ? Boxed(dir) : dir;
                    // The pole lift is scaled by margin as well, so the tips keep the same share
                    // of the larger shape.
                    var pinch = Radius * Stretch * margin * Lift(pol, PoleLift, PoleSpan, PoleRound);
                    verts.Add(Rolled(new Vector3(sphereish.x * Radius * margin,
                                  sphereish.y * Radius * Stretch * margin + pinch,
                                  sphereish.z * Radius * margin), Turn));
                }
            }
            int stride = rings + 1;
            for (int j = 0; j < sectors; j++)
                for (int i = 0; i < rings; i++)
                {
                    int a = j * stride + i; int b = a + stride;
                    tris.Add(a); tris.Add(b); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(b); tris.Add(b + 1);
                }

            var mesh = new Mesh { name = "VH_StomachSolid" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// Cube-sphere blend: project the unit sphere direction onto the cube.
        /// Gives a straight-edged box without changing the shell's vertex count.
        /// </summary>
        static Vector3 Boxed(Vector3 dir)
        {
            var m = Mathf.Max(Mathf.Abs(dir.x), Mathf.Max(Mathf.Abs(dir.y), Mathf.Abs(dir.z)));
            // Dividing by the largest component puts the point on the unit cube: (0.6, 0.8, 0)
            // becomes (0.75, 1, 0). A near-zero vector is returned as it is.
            return m < 1e-5f ? dir : dir / m;
        }

        static void BuildFloor(Material material)
        {
            // The section at floor height. With the defaults (no roll, Radius 1, Stretch 1.5,
            // FloorDepth 0.8), FloorY is -1.2 and both half-widths are 0.6.
            Section(FloorY, out float maxX, out float maxZ, out float shift);
            var floorGo = new GameObject("Floor");
            floorGo.transform.SetParent(_raising.transform, false);
            floorGo.transform.localPosition = new Vector3(shift, FloorY, 0f);

            var col = floorGo.AddComponent<BoxCollider>();
            // 2.2 × the half-width is 10% wider than the section on each side, so the box runs
            // into the walls. It is 0.5 thick and centred 0.25 down, which puts its top face at
            // floor level.
            col.size = new Vector3(maxX * 2.2f, 0.5f, maxZ * 2.2f);
            col.center = new Vector3(0f, -0.25f, 0f);

            // A flat elliptic disc following the rolled room's cross-section at floor height,
            // so the visible surface meets the walls.
            const int rings = 12;
            int sectors = Mathf.Max(8, Segments);
            // Vertex 0 is the centre; vertex s of ring r sits at 1 + (r - 1) · sectors + s.
            var fv = new List<Vector3>() { Vector3.zero };
            var fn = new List<Vector3>() { Vector3.up };
            var fu = new List<Vector2>() { new Vector2(0.5f, 0.5f) * Tiling };
            var ft = new List<int>();
            for (int r = 1; r <= rings; r++)
            {
                float t = (float)r / rings;
                for (int s = 0; s < sectors; s++)
                {
                    float th = (float)s / sectors * Mathf.PI * 2f;
                    var p = new Vector3(Mathf.Cos(th) * maxX * t, 0f, Mathf.Sin(th) * maxZ * t);
                    fv.Add(p); fn.Add(Vector3.up);
                    fu.Add(new Vector2(p.x, p.z) / Mathf.Max(0.01f, maxZ) * Tiling * 0.5f);
                }
            }
            // The innermost ring is a fan around the centre; the next loop joins each ring to the
            // following one with two triangles per sector.
            for (int s = 0; s < sectors; s++)
            {
                int sn = (s + 1) % sectors;
                ft.Add(0); ft.Add(1 + sn); ft.Add(1 + s);
            }
            for (int r = 1; r < rings; r++)
            {
                int r0 = 1 + (r - 1) * sectors, r1 = 1 + r * sectors;
                for (int s = 0; s < sectors; s++)
                {
                    int sn = (s + 1) % sectors;
                    ft.Add(r0 + s); ft.Add(r0 + sn); ft.Add(r1 + s);
                    ft.Add(r0 + sn); ft.Add(r1 + sn); ft.Add(r1 + s);
                }
            }

            var floor = new Mesh { name = "VH_StomachFloor" };
            floor.SetVertices(fv); floor.SetNormals(fn); floor.SetUVs(0, fu); floor.SetTriangles(ft, 0);
            floor.RecalculateTangents(); floor.RecalculateBounds();

            var floorVis = new GameObject("Surface");
            floorVis.transform.SetParent(floorGo.transform, false);
            floorVis.AddComponent<MeshFilter>().sharedMesh = floor;
            floorVis.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        // The pool whose rim follows the rolled room's cross-section at its own height.
        static void BuildWater()
        {
            // Kept within ±0.95 of the half-height so the pool always has some width, although the
            // setting allows ±1.
            float level = Mathf.Clamp(WaterLevel, -0.95f, 0.95f);
            // The default 0.10 with a half-height of 1.5 puts the surface 0.15 above the centre.
            float yHere = HalfHeight(Radius, Stretch, Turn) * level;
            Section(yHere, out float alongX, out float alongZ, out float shiftX);

            // Near a lifted pole the wall is pulled off-axis, and the disc won't reach it.
            var pole = Mathf.Clamp((PoleSpan + PoleRound) * Mathf.Deg2Rad, 0f, Mathf.PI);
            // The height at which the pole's rounding ends, for an unrolled room. With the
            // defaults (12.02°) it is 1.5 × cos 12.02° ≈ 1.47.
            var capEdge = Radius * Stretch * Mathf.Cos(pole);
            // Only checked when there is no roll.
            if (PoleLift > 0f && Mathf.Abs(Turn) < 1f && Mathf.Abs(yHere) > capEdge)
                VorehallaPlugin.Log.LogWarning(
                    $"Stomach: fluid at height {yHere:0.##} reached into the dome cap (edge {capEdge:0.##}) — " +
                    "the wall is pulled off-axis there, and the fluid disc won't reach it. " +
                    "Lower the level or narrow the rounding (spireround).");

            // The radius along Z gets a 2% margin, and the X to Z ratio makes the disc elliptic.
            if (!VoreStomachWater.Attach(_raising, new Vector3(shiftX, yHere, 0f),
                alongZ * 1.02f, alongX / Mathf.Max(0.01f, alongZ), out string why))
                VorehallaPlugin.Log.LogWarning($"Stomach: there will be no fluid — {why}");
        }

        static void BuildLight()
        {
            var go = new GameObject("Light");
            go.transform.SetParent(_raising.transform, false);
            // The lamp hangs 0.3 radii above the centre, and its range of four radii covers the
            // whole interior.
            go.transform.localPosition = new Vector3(0f, Radius * 0.3f, 0f);

            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = LightColor;
            light.intensity = Mathf.Max(0f, LightIntensity);
            light.range = Radius * 4f;
            light.shadows = LightShadows.None;
        }
        #endregion
        #region Material

        static Material FindMaterial(ZNetScene scene, out string error)
        {
            error = null;
            var prefab = scene.GetPrefab(MaterialFrom);
            if (prefab == null)
            {
                error = $"prefab '{MaterialFrom}' not found — material is taken from it";
                return null;
            }
            var source = Pick(prefab, MaterialNamed);
            if (source == null && !string.IsNullOrEmpty(MaterialNamed))
            {
                VorehallaPlugin.Log.LogWarning(
                    $"Stomach: prefab '{MaterialFrom}' has no material named '{MaterialNamed}' — taking the first.");
                // With no match for the name, the first material found is used.
                source = Pick(prefab, null);
            }
            if (source == null)
            {
                error = $"prefab '{MaterialFrom}' has no materials";
                return null;
            }

            // The cache is keyed by source and tint, so a changed Tint makes a new copy instead of
            // recolouring rooms already built. Dismantle empties the cache.
            var key = source.GetInstanceID() + "|" + Tint.ToString();
            if (_tinted.TryGetValue(key, out var cached)) return cached;

            // A copy, so the prefab's own material stays untinted.
            var tinted = new Material(source);
            // Only shaders with a _Color property take the tint.
            if (tinted.HasProperty("_Color")) tinted.SetColor("_Color", Tint);
            _tinted[key] = tinted;
            return tinted;
        }

        // First renderer is not always the wanted mesh (particles are skipped); a name can be
        // asked for, matched as a case-insensitive substring.
        static Material Pick(GameObject source, string named)
        {
            // Inactive children are searched too.
            foreach (var r in source.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    if (!string.IsNullOrEmpty(named) &&
                        m.name.IndexOf(named, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    return m;
                }
            }
            return null;
        }
        #endregion
        #region Entering and leaving

        /// <summary>True for a grace period after each entry.</summary>
        static bool JustEntered => _enteredAt >= 0f && Time.time - _enteredAt < Mathf.Max(0f, EntryGrace);

        /// <summary>
        /// Teleports the local player into the chamber, building it first if need be, with the
        /// owner's style (or the default style when a predator is set).
        /// </summary>
        public static bool Enter(Player player, out string error)
        {
            error = null;
            if (player == null) { error = "no player"; return false; }

            // The grace period starts at the attempt, even if building then fails.
            _enteredAt = Time.time;

            Style style = null;
            // With no room yet, the owner's host style is used. Failing that, the defaults are
            // used when a predator is set, and otherwise null, which builds from the current
            // settings.
            if (Mine == null) style = VoreHost.For(Owner)?.Style
                   ?? (Predator != ZDOID.None ? new Style() : null);
            if (Mine == null && !Build(CentreFor(Owner), style, out error)) return false;

            // The return point is remembered only when entering from outside.
            if (!IsInside(player.transform.position))
            {
                _returnPos = player.transform.position;
                _returnRot = player.transform.rotation;
                _hasReturn = true;
            }

            // Mine is set here, because it either existed already or Build just registered it.
            Move(player, Mine.Stand);
            return true;
        }

        static void Move(Player player, Vector3 to)
        {
            Place(player, to);
            // Reset so a later drop is counted from the target height, not from where the player
            // stood before.
            player.m_maxAirAltitude = to.y;
            player.ResetCloth();
            _pinAt = to;
            // RoomKeeper.Update keeps putting the player back at _pinAt until this time passes.
            _pinUntil = Time.time + Mathf.Max(0f, PinSeconds);
        }

        /// <summary>Sets position AND velocity: transform.position alone changes where the
        /// renderer draws, but the body keeps its old position.</summary>
        static void Place(Player player, Vector3 to)
        {
            player.transform.position = to;
            // With no body, only the transform moves.
            if (player.m_body == null) return;
            player.m_body.position = to;
            player.m_body.linearVelocity = Vector3.zero;
            player.m_body.angularVelocity = Vector3.zero;
            player.m_currentVel = Vector3.zero;
        }

        /// <summary>
        /// Teleports the player back out to where they entered from.
        /// </summary>
        public static bool Leave(Player player, out string error)
        {
            error = null;
            if (player == null) { error = "no player"; return false; }
            // Untrack leaves the return point in place, so repeated leaves go to the same spot.
            if (!_hasReturn) { error = "nowhere to return to — exit point not remembered"; return false; }

            // TeleportTo can refuse; in that case nothing changes and the player stays tracked.
            if (!player.TeleportTo(_returnPos, _returnRot, true))
            {
                error = "teleport busy, try again in a couple of seconds";
                return false;
            }
            Untrack(player);   // only once out: refused, the player is still held
            return true;
        }

        /// <summary>
        /// Removes the chamber for real — teleports the player out to the world spawn AND
        /// dismantles the room (it is recreated on next entry). Untracks first.
        /// </summary>
        public static bool Remove(Player player, out string error)
        {
            error = null;
            if (player == null) { error = "no player"; return false; }
            var room = Mine;
            if (room == null) { error = "there's no stomach anyway"; return false; }

            var spawn = SpawnPoint();
            // Untrack puts Predator into Host, so Owner stays the same and Mine still finds this
            // room afterwards.
            Untrack(player);

            // Already outside: just tear the room down, no teleport.
            if (!IsInside(player.transform.position))
            {
                // Already outside, so there is no teleport and the room goes at once.
                Dismantle(room, "player is already outside");
                return true;
            }

            if (!player.TeleportTo(spawn, Quaternion.identity, true))
            {
                error = "teleport busy, try again in a couple of seconds";
                return false;
            }

            // The room's keeper dismantles it once the player has arrived outside.
            var keeper = room.Root != null ? room.Root.GetComponent<RoomKeeper>() : null;
            // Set only after the teleport is accepted. The keeper sweeps once the player is below
            // Sky and no longer teleporting.
            if (keeper != null) keeper.RemoveWhenEmpty = true;
            return true;
        }

        // Where a player is sent FROM the stomach — outside it.
        static Vector3 SpawnPoint()
        {
            // the game's own initial spawn (the start temple)
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetLocationIcon("StartTemple", out var start))
                return start + Vector3.up * 2f;
            // Fallbacks: the entry point, else the world origin.
            return _hasReturn ? _returnPos : Vector3.zero;
        }

        /// <summary>Diagnostics: whether the player stands inside a belly, the rooms, the shader
        /// globals, RenderSettings, fog, the sun, and the lights near the player.</summary>
        public static System.Collections.Generic.IEnumerable<string> Probe()
        {
            var player = Player.m_localPlayer;
            yield return "inside: " + ((player != null && IsInside(player.transform.position)) ? "yes" : "no") +
                $", patch triggered: {Patches.EnvMan_SetEnv_DarkStomach.Hits}";
            yield return $"rooms: {_rooms.Count}, ours: {(Mine != null ? Mine.Centre.ToString() : "none")}, " +
                "owner: " + (Predator == ZDOID.None ? "none" : Predator.ToString());
            yield return $"shader globals: _AmbientColor={Shader.GetGlobalColor("_AmbientColor")} " +
                $"_SunColor={Shader.GetGlobalColor("_SunColor")} _SunFogColor={Shader.GetGlobalColor("_SunFogColor")}";
            yield return $"RenderSettings: ambient={RenderSettings.ambientLight} " +
                $"mode={RenderSettings.ambientMode} intensity={RenderSettings.ambientIntensity:0.##} " +
                $"reflections={RenderSettings.reflectionIntensity:0.##}";
            yield return $"fog: enabled={RenderSettings.fog} colour={RenderSettings.fogColor} " +
                $"density={RenderSettings.fogDensity:0.####} skybox=" +
                (RenderSettings.skybox != null ? RenderSettings.skybox.name : "none");
            var env = EnvMan.instance;
            if (env != null && env.m_dirLight != null)
                yield return $"sun: intensity={env.m_dirLight.intensity:0.###} colour={env.m_dirLight.color} " +
                    $"enabled={env.m_dirLight.enabled} mode={env.m_dirLight.renderMode}";

            // Every enabled directional light, plus any other light within 40 m, on one line.
            if (player != null)
            {
                var near = new System.Collections.Generic.List<string>();
                foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (!l.enabled || l.intensity <= 0f) continue;
                    if (l.type != LightType.Directional &&
                        (l.transform.position - player.transform.position).magnitude > 40f) continue;
                    near.Add($"{l.name}({l.type}, {l.intensity:0.##}, {l.color})");
                }
                yield return "sources nearby: " + (near.Count > 0 ? string.Join("; ", near) : "none");
            }
        }
        #endregion
        #region Exit and return

        /// <summary>
        /// Breaks out of the chamber: into the belly of whoever ate the predator if there is
        /// one, else to the predator's flank on the ground, else back to the entry point.
        /// The predator is staggered and the player gets a respite from being swallowed again.
        /// </summary>
        public static bool Escape(Player player, out string error)
        {
            error = null;
            if (player == null) { error = "no player"; return false; }

            var holder = VoreHost.Holder(Predator);
            if (holder != null)
            {
                // Untrack runs first, so Predator is already empty when the holder takes the
                // player. If the holder refuses, the Untrack further down does nothing.
                Untrack(player);
                if (holder.Take(player))
                {
                    VorehallaPlugin.Log.LogInfo(
                        $"Stomach: player broke through — and ended up in the belly of whoever " +
                        $"ate their predator ({holder.Title}).");
                    return true;
                }
                VorehallaPlugin.Log.LogWarning(
                    $"Stomach: {holder.Title} did not accept the player — exiting to the open.");
            }

            // The stomach's owner: the current predator, else the last one.
            var predator = Owner;
            var predatorGo = (ZNetScene.instance != null && predator != ZDOID.None)
                ? ZNetScene.instance.FindInstance(predator) : null;

            Vector3 outside;
            // A predator not spawned on this peer can still be located through its network record.
            Vector3? near = predatorGo != null ? predatorGo.transform.position : Recorded(predator);
            if (near.HasValue)
            {
                // 2.5 m to the predator's right and 1.5 m behind it. Without the object, the same
                // offset is applied along the world axes.
                var offset = predatorGo != null
                    ? predatorGo.transform.right * 2.5f - predatorGo.transform.forward * 1.5f
                    : new Vector3(2.5f, 0f, -1.5f);
                outside = near.Value + offset;
                // Onto the ground at that spot, or a little lower if no floor is found.
                if (ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(outside, out var floor))
                    outside.y = floor + 0.5f;
                else
                    outside.y -= 3f;
            }
            else if (_hasReturn)
                outside = _returnPos;
            else
            {
                error = "nowhere to exit to: no predator and entry point not remembered";
                return false;
            }

            // Already run above when there was a holder; then it returns at once because Predator
            // is empty.
            Untrack(player);
            Move(player, outside);
            PredatorStomach.Fled(player);                   // full digest window, and nobody chasing

            // And a nudge backwards, so the lunge that was already coming does not land again.
            var body = predatorGo != null ? predatorGo.GetComponent<Character>() : null;
            if (body != null && !body.IsDead())
            {
                var away = body.transform.position - player.transform.position;
                away.y = 0f;
                // The predator is pushed level and away from the player, or straight forward if
                // they stand within 0.1 m of each other.
                body.Stagger(away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward);
            }

            if (predatorGo == null)
                VorehallaPlugin.Log.LogWarning(
                    $"Stomach: predator not found. Whose stomach: " +
                    (predator == ZDOID.None ? "UNKNOWN — both Predator and Host are empty"
                        : "" + predator) +
                    $" (current {(Predator == ZDOID.None ? "empty" : "present")}, " +
                    $"last {(Host == ZDOID.None ? "empty" : "present")}); " +
                    $"position from network record: {(Recorded(predator) != null ? "present" : "none")}; " +
                    $"entry point: {(_hasReturn ? _returnPos.ToString() : "not remembered")}.");

            // Landing inside another predator's room hands the player to that room's owner.
            var landed = RoomAt(outside);
            // Only a landing spot above Sky can be inside a room.
            if (landed != null && landed.Owner != predator)
            {
                var foreign = VoreHost.For(landed.Owner);
                if (foreign != null && foreign.Take(player))
                {
                    VorehallaPlugin.Log.LogInfo(
                        $"Stomach: player exited one predator straight into another's belly " +
                        $"({foreign.Title}) — accepted as freshly swallowed.");
                    return true;
                }
                // This case still returns true; the player stays where they landed.
                VorehallaPlugin.Log.LogWarning(
                    $"Stomach: player exited inside a foreign room ({landed.Owner}), " +
                    "but its owner did not accept them — will remain inside uncounted.");
            }

            VorehallaPlugin.Log.LogInfo(
                $"Stomach: player broke free at {outside}" +
                (predatorGo != null ? $" near '{predatorGo.name}'" : " (predator not found)") +
                (body != null ? ", predator stunned" : "") +
                $"; won't be swallowed again for {PredatorStomach.Respite:0.#} s.");
            return true;
        }

        #endregion
        #region Per-player state

        /// <summary>
        /// Makes the predator forget the player, remembers it as Host, clears Predator and
        /// withdraws the borrowed skills.
        /// </summary>
        public static void Untrack(Player player)
        {
            // Without a Predator it does nothing, so a second call is harmless.
            if (player == null || Predator == ZDOID.None) return;
            var scene = ZNetScene.instance;
            var go = scene != null ? scene.FindInstance(Predator) : null;
            var view = player.GetComponent<ZNetView>();
            if (go != null && view != null && view.IsValid())
            {
                // Both stomach components forget the player by its network id.
                var zid = view.GetZDO().m_uid;
                go.GetComponent<PredatorStomach>()?.Forget(zid);
                go.GetComponent<VoreStomach>()?.Forget(zid);
            }
            // Keep the place where they were swallowed.
            if (Predator != ZDOID.None) Host = Predator;
            Predator = ZDOID.None;
            VoreBorrowedSkills.Withdraw(player);
        }
        #endregion

        /// <summary>
        /// Whose belly this is — the predator if anyone, else the host.
        /// </summary>
        public static ZDOID Owner => Predator != ZDOID.None ? Predator : Host;

        /// <summary>
        /// Pulls a position back inside its own room — the interior is a rolled ellipsoid, so
        /// the distance is taken in the room's own coordinates. Outside every room, the
        /// local one is used.
        /// </summary>
        public static Vector3 Confine(Vector3 at, float within)
        {
            // Lumps and pole tips are not considered here; the limit is the plain ellipsoid.
            var room = RoomAt(at) ?? Mine;
            if (room == null) return at;

            var c = room.Centre;
            var d = room.Size.Unrolled(at - c);                   // in the room's own coordinates
            var r = Mathf.Max(0.01f, room.Size.Radius);
            var vy = Mathf.Max(0.01f, room.Size.Radius * room.Size.Stretch);
            // In these coordinates the plain wall lies at length 1. Example: Radius 1, Stretch
            // 1.5, no roll, a point 2 m above the centre gives n ≈ 1.33; with within 0.85 it is
            // pulled to 0.85 × 1.5 = 1.275 m above the centre.
            var u = new Vector3(d.x / r, d.y / vy, d.z / r);     // unit ellipsoid, this room's
            var n = u.magnitude;
            // A point inside the limit, or at the very centre, is returned unchanged.
            if (n <= within || n < 0.0001f) return at;

            var p = new Vector3(u.x / n * within * r, u.y / n * within * vy, u.z / n * within * r);
            return c + room.Size.Rolled(p);                 // back to the world and its own roll
        }

        /// <summary>
        /// Inside any chamber.
        /// </summary>
        public static bool IsInside(Vector3 position) => RoomAt(position) != null;

        /// <summary>
        /// Strictly above Sky. Graves and Corpses skip only points below Sky, so a point exactly at
        /// Sky is counted by them but not here.
        /// </summary>
        public static bool Swallowed(Vector3 position) => position.y > Sky;

        // Every grave above the clouds within reach of this predator's room centre.
        static List<TombStone> Graves(ZDOID owner)
        {
            var found = new List<TombStone>();
            if (owner == ZDOID.None) return found;
            var center = CentreFor(owner);
            var reach = Reach(owner);

            // Scans every grave in the scene on each call; Buried, Corpses and Lying scan the same
            // way.
            foreach (var grave in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (grave == null) continue;
                var at = grave.transform.position;
                if (at.y < Sky) continue;                                  // the overworld grave stays
                // A straight-line distance over the same sphere of Span + 6 that Room.Holds uses.
                if ((at - center).magnitude > reach) continue;        // another predator's
                found.Add(grave);
            }
            return found;
        }

        /// <summary>Whether a predator currently has a grave in its room.</summary>
        public static bool Buried(ZDOID owner) => Graves(owner).Count > 0;

        // Corpses, exactly as Graves(): the world's ragdolls inside a belly.
        static List<Ragdoll> Corpses(ZDOID owner)
        {
            var found = new List<Ragdoll>();
            if (owner == ZDOID.None) return found;
            var center = CentreFor(owner);
            var reach = Reach(owner);
            foreach (var corpse in Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
            {
                if (corpse == null) continue;
                var at = corpse.transform.position;
                if (at.y < Sky) continue;
                if ((at - center).magnitude > reach) continue;
                found.Add(corpse);
            }
            return found;
        }

        /// <summary>Whether a corpse is inside.</summary>
        public static bool Lying(ZDOID owner) => Corpses(owner).Count > 0;

        /// <summary>
        /// Carries the graves in a predator's room out next to that predator, when it is a
        /// player.
        /// </summary>
        static void Bequeath(ZDOID owner)
        {
            if (owner == ZDOID.None) return;
            var scene = ZNetScene.instance;
            var go = scene != null ? scene.FindInstance(owner) : null;
            // Only a predator that is a Player inherits the graves.
            var player = go != null ? go.GetComponent<Player>() : null;
            if (player == null) return;

            var graves = Graves(owner);
            if (graves.Count == 0)
            {
                VorehallaPlugin.Log.LogInfo(
                    "Stomach: nothing to hand over — no grave. Empty hands leave no grave, that's how the game works.");
                return;
            }

            var moved = 0;
            // Each grave gets its own random spot around the eater.
            foreach (var grave in graves)
                if (Place(grave, Outside(player.transform.position))) moved++;
            VorehallaPlugin.Log.LogInfo(
                $"Stomach: inheritance handed to the eater ('{player.GetPlayerName()}'), " +
                $"graves {moved} of {graves.Count}.");
        }

        /// <summary>
        /// Carries a predator's graves and corpses out into the world near a point. Returns
        /// the number of graves found.
        /// </summary>
        public static int Exhume(ZDOID owner, Vector3 to)
        {
            if (owner == ZDOID.None) return 0;
            var graves = Graves(owner);
            // None in the room: look for graves that have strayed from it.
            if (graves.Count == 0) graves = Astray(owner);
            foreach (var grave in graves) Place(grave, Outside(to));

            int corpses = 0;
            // Corpses are looked for only within the room's reach; there is no second pass for
            // them.
            foreach (var corpse in Corpses(owner))
                if (Place(corpse, Outside(to))) corpses++;
            if (corpses > 0)
                VorehallaPlugin.Log.LogInfo($"Stomach: corpses carried outside: {corpses}.");

            if (graves.Count == 0)
            {
                var all = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None);
                var centre = CentreFor(owner);
                VorehallaPlugin.Log.LogInfo(
                    $"Stomach: no graves found in the room. Total in the world {all.Length}, " +
                    $"room centre {centre}, reach {Reach(owner):0.#} m" +
                    (all.Length > 0 ? "; they are at " + string.Join(", ", all.Select(g =>
                        $"{g.transform.position} ({Vector3.Distance(g.transform.position, centre):0.#} m)")) : "") + ".");
            }
            else
            {
                VorehallaPlugin.Log.LogInfo($"Stomach: graves carried outside: {graves.Count}.");
            }

            // This is the number found, not the number moved; a grave with no valid network view
            // is counted but stays where it is.
            return graves.Count;
        }

        /// <summary>Lists every grave in the world with where it is and whose room it lies in.</summary>
        public static System.Collections.Generic.IEnumerable<string> Tombs()
        {
            var all = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None);
            yield return $"graves in the world: {all.Length}";
            foreach (var grave in all)
            {
                if (grave == null) continue;
                var at = grave.transform.position;
                var room = RoomAt(at);
                yield return $"  {grave.GetHoverName()} at {at}" +
                    (at.y > Sky ? " — IN THE SKY" : "") +
                    (room != null ? $", predator's room {room.Owner}" : ", no room here belongs to anyone");
            }
        }

        /// <summary>Carries every grave above the clouds to a point, whatever room it is in.</summary>
        public static int Fetch(Vector3 to)
        {
            int moved = 0;
            foreach (var grave in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                // Every grave above Sky is taken, whichever room it is in.
                if (grave == null || grave.transform.position.y < Sky) continue;
                if (Place(grave, Outside(to))) moved++;
            }
            return moved;
        }

        /// <summary>
        /// Graves above the clouds within AstrayWithin of the room centre (horizontally) that
        /// lie in no other predator's room.
        /// </summary>
        static List<TombStone> Astray(ZDOID owner)
        {
            var found = new List<TombStone>();
            var centre = CentreFor(owner);
            foreach (var grave in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (grave == null) continue;
                var at = grave.transform.position;
                if (at.y < Sky) continue;
                var flat = new Vector2(at.x - centre.x, at.z - centre.z);
                if (flat.magnitude > AstrayWithin) continue;
                var room = RoomAt(at);                        // whose room it sits in, if any
                // A grave in this owner's own room also passes, though Exhume calls this only when
                // the room itself holds none.
                if (room != null && room.Owner != owner) continue;  // someone else's
                VorehallaPlugin.Log.LogInfo(
                    $"Stomach: grave found on the second pass — {flat.magnitude:0.#} m " +
                    $"from the room centre. It no longer has its own room.");
                found.Add(grave);
            }
            return found;
        }

        // just outside the chamber, on the ground beneath that spot
        static Vector3 Outside(Vector3 to)
        {
            // Up to 1.5 m off on X and Z, so several things do not land on one spot.
            var land = to + new Vector3(Random.Range(-1.5f, 1.5f), 0f, Random.Range(-1.5f, 1.5f));
            // When no floor is found, the spot is half a metre above the target.
            land.y = ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(land, out var g)
                ? g + 0.5f : to.y + 0.5f;
            return land;
        }

        // How far out from this predator's room centre anything may sit and still count as in it.
        static float Reach(ZDOID owner)
        {
            var size = _rooms.TryGetValue(owner, out var room) && room.Root != null
                ? room.Size
                : (VoreHost.For(owner)?.Style ?? new Style());   // a room not built yet
            // The default style has a Span of 1.5, which gives a reach of 7.5 m.
            return size.Span + 6f;
        }

        static bool Place(TombStone grave, Vector3 at)
        {
            var view = grave != null ? grave.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;

            // Ownership is claimed first so this peer's writes to the network record take effect.
            view.ClaimOwnership();
            grave.transform.position = at;

            // The rigidbody is moved too; a body left behind would draw the grave back to its old
            // place.
            var body = grave.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            var z = view.GetZDO();
            z.SetPosition(at);
            z.Set(ZDOVars.s_spawnPoint, at);          // so it does not snap back on its own
            VorehallaPlugin.Log.LogInfo($"Stomach: grave moved to {at}.");
            return true;
        }

        static bool Place(Ragdoll corpse, Vector3 at)
        {
            if (corpse == null) return false;

            // Every bone is moved by the same offset as the root, so the corpse stays whole.
            var delta = at - corpse.transform.position;
            // A move under 1 mm counts as not moved and returns false, so it is left out of the
            // callers' counts.
            if (delta.sqrMagnitude < 0.000001f) return false;

            var view = corpse.GetComponent<ZNetView>();
            bool networked = view != null && view.IsValid();
            if (networked) view.ClaimOwnership();

            // Every bone's position is read before the root moves, so each bone lands at exactly
            // its own old position plus delta, whatever moving the root already did to its
            // children.
            var bones = corpse.GetComponentsInChildren<Rigidbody>();
            var was = new Vector3[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null) was[i] = bones[i].position;

            corpse.transform.position = at;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                bones[i].position = was[i] + delta;
                bones[i].linearVelocity = Vector3.zero;
                bones[i].angularVelocity = Vector3.zero;
            }
            if (networked) view.GetZDO().SetPosition(at);
            VorehallaPlugin.Log.LogInfo($"Stomach: corpse moved to {at}.");
            return true;
        }

        public static void Retire(ZDOID owner)
        {
            if (owner == ZDOID.None) return;
            // retires exactly the room remembered for this predator
            if (!_rooms.TryGetValue(owner, out var room) || room.Root == null) return;

            var host = VoreHost.For(owner);
            // The checks run in this order, and any one of them keeps the room: others still held,
            // the local player inside, a grave, a corpse.
            if (host != null && host.Count > 0)
            {
                VorehallaPlugin.Trace($"[stomach] not dismantling room: {host.Count} still inside");
                return;
            }
            var me = Player.m_localPlayer;
            if (me != null && room.Holds(me.transform.position))
            {
                VorehallaPlugin.Trace("[stomach] not dismantling room: player still inside");
                return;
            }
            // A grave in here would drop nine kilometres if the room went.
            if (Buried(owner))
            {
                VorehallaPlugin.Log.LogInfo(
                    "Stomach: not dismantling room — a grave is inside, it would drop nine kilometres.");
                return;
            }
            // The same rule for a corpse.
            if (Lying(owner))
            {
                VorehallaPlugin.Log.LogInfo(
                    "Stomach: not dismantling room — a corpse is inside, it would drop nine kilometres.");
                return;
            }

            Dismantle(room, "nobody left to hold");
        }

        /// <summary>
        /// Removes one chamber from the world and forgets it, together with its remembered
        /// centre and the tinted material cache.
        /// </summary>
        static void Dismantle(Room room, string why)
        {
            if (room == null) return;

            VorehallaPlugin.Log.LogInfo(
                $"Stomach: room dismantled — {why} (owner {room.Owner}" +
                (Buried(room.Owner) ? ", A GRAVE WAS INSIDE" : "") +
                (Lying(room.Owner) ? ", A CORPSE WAS INSIDE" : "") + ").");
            // Destroy takes effect at the end of the frame. Root is cleared now so that Mine and
            // Exists report no room at once.
            if (room.Root != null) Object.Destroy(room.Root);
            room.Root = null;
            _rooms.Remove(room.Owner);
            _centres.Remove(room.Owner);      // the next room built for this predator asks anew
            // Cleared for every room, not only this one.
            _tinted.Clear();
        }
        #region Settings

        public static Shape  Kind = Shape.Sac;
        public static float  Radius = 1f;
        public static float  Stretch = 1.5f;
        public static float  Turn = 0f;              // degrees the whole belly is rolled about Z
        public static int    Segments = 48;          // shell ring count
        public static float  Lumpiness = 0.3f;
        public static float  PoleLift = 0.2f;        // how far the wall's tip is pulled out at each pole,
                                                     // as a share of Radius x Stretch
        public static float  PoleSpan = 0.02f;       // degrees around each pole that get the full lift
        public static float  PoleRound = 12f;        // degrees over which the lift fades out
        public static float  LumpSpeed = 0.4f;       // how fast the lumps move
        public static bool   KeepFloor = true;
        public static bool   Water = true;           // liquid pool
        /// <summary>
        /// BuildWater clamps this to ±0.95.
        /// </summary>
        public static float  WaterLevel = 0.10f;     // [-1..1] share of the room's half-height
        /// <summary>
        /// Clamped to 0 to 0.98 wherever it is used, so the floor stays inside the shell.
        /// </summary>
        public static float  FloorDepth = 0.8f;      // the floor this share of the half-height below the centre
        public static bool   Digests = true;
        public static float  SurvivalFloor = 0.5f;   // health below which the player is finished off
        public static bool   Lit = true;             // the red light
        public static float  LightIntensity = 1f;
        public static Color  LightColor = new Color(1.00f, 0.55f, 0.45f);
        public static Color  Ambient = new Color(0.5f, 0f, 0f, 1f);
        public static bool   BlockSun = true;
        public static Color  SunReplacement = new Color(0.35f, 0.1f, 0.1f, 1f);
        public static bool   BlockFog = true;
        public static bool   BlockReflections = true;
        public static bool   Shroud = true;          // the second membrane beyond the wall
        public static float  ShroudScale = 3f;       // its size as a multiple of the radius
        public static float  ColliderMargin = 1.05f;  // solid surface scale relative to the visible one
        public static float  HoldWithin = 0.85f;      // a player past this share of the room is pulled back
        public static float  CameraWithin = 0.65f;
        public static float  Tiling = 6f;      // texture repeats across the surface
        public static string MaterialFrom = "CreepProp_wall01";
        public static string MaterialNamed = "";
        public static Color  Tint = new Color(0.8f, 0.3f, 0.3f, 1f);
        #endregion
        #region State

        private static readonly Dictionary<string, Material> _tinted = new Dictionary<string, Material>();

        private static readonly Dictionary<ZDOID, Room>   _rooms    = new Dictionary<ZDOID, Room>();
        private static Vector3 _anchor = new Vector3(0f, Altitude, 0f);  // fallback until a predator's room is known
        private static readonly Dictionary<ZDOID, Vector3> _centres = new Dictionary<ZDOID, Vector3>();

        // How far a predator may move from its room's centre before the room follows it.
        public static float FollowWithin = 25f;

        public static ZDOID        Predator = ZDOID.None;

        public static float        PinSeconds = 0.6f;

        // When the local player last (re-)entered, for the grace period.
        static float               _enteredAt = -1f;
        public static float        EntryGrace = 5f;

        // The predator the player was last inside, remembered by Untrack.
        public static ZDOID        Host = ZDOID.None;

        // Horizontal distance from a room centre within which a stray grave is still claimed.
        public static float        AstrayWithin = 100f;
        #endregion

        /// <summary>One belly's shape and look: everything that builds and colours a room,
        /// kept whole so a room remembers what it was built from.</summary>
        internal sealed class Style
        {
            /// <summary>
            /// The same half-height as the static HalfHeight, using this style's values.
            /// </summary>
            public float HalfUp => VoreStomachRoom.HalfHeight(Radius, Stretch, Turn);
            /// <summary>
            /// The longer of the two semi-axes. A roll does not change it, so it bounds the room in
            /// any orientation.
            /// </summary>
            public float Span => Mathf.Max(Radius, Radius * Stretch);

            public Vector3 Rolled(Vector3 point) => VoreStomachRoom.Rolled(point, Turn);
            /// <summary>
            /// Rolling by -Turn undoes Rolled.
            /// </summary>
            public Vector3 Unrolled(Vector3 point) => VoreStomachRoom.Rolled(point, -Turn);

            /// <summary>
            /// Current and Apply must carry the same fields; a field missing from either would not
            /// travel with a room's style.
            /// </summary>
            public static Style Current() => new Style
            {
                Kind = VoreStomachRoom.Kind,
                Radius = VoreStomachRoom.Radius,
                Stretch = VoreStomachRoom.Stretch,
                Turn = VoreStomachRoom.Turn,
                Segments = VoreStomachRoom.Segments,
                Lumpiness = VoreStomachRoom.Lumpiness,
                PoleLift = VoreStomachRoom.PoleLift,
                PoleSpan = VoreStomachRoom.PoleSpan,
                PoleRound = VoreStomachRoom.PoleRound,
                LumpSpeed = VoreStomachRoom.LumpSpeed,
                KeepFloor = VoreStomachRoom.KeepFloor,
                FloorDepth = VoreStomachRoom.FloorDepth,
                Water = VoreStomachRoom.Water,
                WaterLevel = VoreStomachRoom.WaterLevel,
                Clear = VoreStomachWater.Transparent,
                WaterDepth = VoreStomachWater.Depth,
                Boil = VoreStomachWater.BoilEffect,
                BoilEvery = VoreStomachWater.BoilInterval,
                BubbleLife = VoreStomachWater.BubbleLife,
                Bubbles = VoreStomachWater.MaxBubbles,
                Tint = VoreStomachRoom.Tint,
                WaterTint = VoreStomachWater.Tint,
                Ambient = VoreStomachRoom.Ambient,
                Sun = VoreStomachRoom.SunReplacement,
                Lit = VoreStomachRoom.Lit,
                LightIntensity = VoreStomachRoom.LightIntensity,
                LightColor = VoreStomachRoom.LightColor,
                BlockSun = VoreStomachRoom.BlockSun,
                BlockFog = VoreStomachRoom.BlockFog,
                BlockReflections = VoreStomachRoom.BlockReflections,
                Shroud = VoreStomachRoom.Shroud,
                ShroudScale = VoreStomachRoom.ShroudScale,
                Material = VoreStomachRoom.MaterialFrom,
                MaterialName = VoreStomachRoom.MaterialNamed,
                Tiling = VoreStomachRoom.Tiling,
                ColliderMargin = VoreStomachRoom.ColliderMargin,
                HoldWithin = VoreStomachRoom.HoldWithin,
                CameraWithin = VoreStomachRoom.CameraWithin,
                Digests = VoreStomachRoom.Digests,
                SurvivalFloor = VoreStomachRoom.SurvivalFloor,
            };

            public void Apply()
            {
                VoreStomachRoom.Kind = Kind;
                VoreStomachRoom.Radius = Radius;
                VoreStomachRoom.Stretch = Stretch;
                VoreStomachRoom.Turn = Turn;
                VoreStomachRoom.Segments = Segments;
                VoreStomachRoom.Lumpiness = Lumpiness;
                VoreStomachRoom.PoleLift = PoleLift;
                VoreStomachRoom.PoleSpan = PoleSpan;
                VoreStomachRoom.PoleRound = PoleRound;
                VoreStomachRoom.LumpSpeed = LumpSpeed;
                VoreStomachRoom.KeepFloor = KeepFloor;
                VoreStomachRoom.FloorDepth = FloorDepth;
                VoreStomachRoom.Water = Water;
                VoreStomachRoom.WaterLevel = WaterLevel;
                VoreStomachWater.Transparent = Clear;
                VoreStomachWater.Depth = WaterDepth;
                VoreStomachWater.BoilEffect = Boil;
                VoreStomachWater.BoilInterval = BoilEvery;
                VoreStomachWater.BubbleLife = BubbleLife;
                VoreStomachWater.MaxBubbles = Bubbles;
                VoreStomachRoom.Tint = Tint;
                VoreStomachWater.Tint = WaterTint;
                VoreStomachRoom.Ambient = Ambient;
                VoreStomachRoom.SunReplacement = Sun;
                VoreStomachRoom.Lit = Lit;
                VoreStomachRoom.LightIntensity = LightIntensity;
                VoreStomachRoom.LightColor = LightColor;
                VoreStomachRoom.BlockSun = BlockSun;
                VoreStomachRoom.BlockFog = BlockFog;
                VoreStomachRoom.BlockReflections = BlockReflections;
                VoreStomachRoom.Shroud = Shroud;
                VoreStomachRoom.ShroudScale = ShroudScale;
                VoreStomachRoom.MaterialFrom = Material;
                VoreStomachRoom.MaterialNamed = MaterialName;
                VoreStomachRoom.Tiling = Tiling;
                VoreStomachRoom.ColliderMargin = ColliderMargin;
                VoreStomachRoom.HoldWithin = HoldWithin;
                VoreStomachRoom.CameraWithin = CameraWithin;
                VoreStomachRoom.Digests = Digests;
                VoreStomachRoom.SurvivalFloor = SurvivalFloor;
            }

            public Shape  Kind = Shape.Sac;
            public float  Radius = 1f;
            public float  Stretch = 1.5f;
            public float  Turn = 0f;
            public int    Segments = 48;
            public float  Lumpiness = 0.3f;
            public float  LumpSpeed = 0.4f;
            public float  PoleLift = 0.2f;
            public float  PoleSpan = 0.02f;
            public float  PoleRound = 12f;
            public bool   KeepFloor = true;
            public float  FloorDepth = 0.8f;
            public bool   Water = true;
            public float  WaterLevel = 0.1f;
            public bool   Clear = true;
            public float  WaterDepth = 1f;
            public string Boil = "fx_tar_bubbles";
            public float  BoilEvery = 1.2f;
            public float  BubbleLife = 3f;
            public int    Bubbles = 4;
            public Color  Tint = new Color(0.8f, 0.3f, 0.3f, 1f);
            public Color  WaterTint = new Color(0.34f, 0.09f, 0.07f, 1f);
            public Color  Ambient = new Color(0.5f, 0f, 0f, 1f);
            public Color  Sun = new Color(0.35f, 0.1f, 0.1f, 1f);
            public bool   Lit = true;
            public float  LightIntensity = 1f;
            public Color  LightColor = new Color(1f, 0.55f, 0.45f);
            public bool   BlockSun = true;
            public bool   BlockFog = true;
            public bool   BlockReflections = true;
            public bool   Shroud = true;
            public float  ShroudScale = 3f;
            public string Material = "CreepProp_wall01";
            public float  Tiling = 6f;
            public string MaterialName = "";
            public float  ColliderMargin = 1.05f;
            public float  HoldWithin = 0.85f;
            public float  CameraWithin = 0.65f;
            public bool   Digests = true;
            public float  SurvivalFloor = 0.5f;
        }

        // One built chamber: whose it is, its root object, where it stands and its shape.
        private sealed class Room
        {
            public ZDOID Owner;
            public GameObject Root;
            public Vector3 Anchor;
            public Style Size = new Style();

            /// <summary>
            /// After the root is destroyed the centre falls back to Anchor, which Shift keeps in
            /// step with the root.
            /// </summary>
            public Vector3 Centre => Root != null ? Root.transform.position : Anchor;
            /// <summary>
            /// The same formula as the static FloorY, so Stand lands on the floor BuildFloor made.
            /// </summary>
            public float FloorY => -Size.HalfUp * Mathf.Clamp(Size.FloorDepth, 0f, 0.98f);
            public Vector3 Stand => Centre + new Vector3(0f, FloorY + 0.05f, 0f);

            /// <summary>
            /// The same sphere as Reach, of Span + 6 around the centre, and only above Sky.
            /// </summary>
            public bool Holds(Vector3 at) => Swallowed(at) && (at - Centre).magnitude < Size.Span + 6f;
        }

        // Moves the shell's lumps over time, using the room's own shape.
        private sealed class ShellAnimator : MonoBehaviour
        {
            Mesh _mesh;
            Vector3[] _directions;
            Vector2[] _angles;
            Vector3[] _vertices;
            Room _home;

            public void Setup(Mesh mesh, Vector3[] directions, Vector2[] angles, Room home)
            {
                _mesh = mesh;
                _directions = directions;
                _angles = angles;
                _home = home;
                _vertices = new Vector3[directions.Length];
            }

            void Update()
            {
                if (_mesh == null || _directions == null) return;
                // The room's own Size is used, so later changes to the settings do not reshape a
                // room already built.
                var size = _home != null ? _home.Size : Style.Current();
                // LumpSpeed scales time, so 0.4 makes the waves run at 0.4× the speed they would
                // have at 1.
                float time = Time.time * size.LumpSpeed;
                for (int i = 0; i < _directions.Length; i++)
                    _vertices[i] = VoreStomachRoom.Place(_directions[i], _angles[i].x, _angles[i].y, time,
                        size.Radius, size.Stretch, size.Turn, size.Lumpiness,
                        size.PoleLift, size.PoleSpan, size.PoleRound);
                // The reused array rewrites every vertex each frame, and the normals are
                // recomputed from the moved surface.
                _mesh.vertices = _vertices;
                _mesh.RecalculateNormals();
                _mesh.RecalculateBounds();
            }
        }

        // Lives on a room's root: shows or hides it, keeps the player inside, digests them,
        // and dismantles the room once the player has left it for good.
        private sealed class RoomKeeper : MonoBehaviour
        {
            public Room Home;
            public bool RemoveWhenEmpty;

            float _keptAt;
            bool? _seen;
            /// <summary>
            /// These timers are static and shared by every keeper. Only the keeper of the local
            /// player's own room ever reaches Digest.
            /// </summary>
            static float _poisonAt;
            static float _hostAt;
            static float _rateAt;
            static float _finishAt;
            static float _undyingAt;
            const float FinishEvery = 1f;
            const float SweepInterval = 0.5f;
            float _sweepTimer;
            /// <summary>
            /// Instance ids of colliders already set to ignore the player.
            /// </summary>
            readonly HashSet<int> _passed = new HashSet<int>();

            public static float HostPatience = 20f;
            static float _hostLostAt = -1f;

            // Only the local player's own room, or the one they stand in, is drawn.
            void Curtain(Player player)
            {
                if (Home == null || Home.Root == null) return;
                bool shown = Home == Mine || Home.Holds(player.transform.position);
                // _seen starts as null, so the first frame always applies visibility.
                if (_seen == shown) return;
                _seen = shown;
                foreach (var r in Home.Root.GetComponentsInChildren<Renderer>(true))
                    if (r != null) r.enabled = shown;
                foreach (var l in Home.Root.GetComponentsInChildren<Light>(true))
                    if (l != null) l.enabled = shown;
                VorehallaPlugin.Trace($"[stomach] room {Home.Owner} {(shown ? "shown" : "hidden")}: " +
                    $"total rooms {_rooms.Count}.");
            }

            void Sweep()
            {
                if (Home == null) return;
                if (Buried(Home.Owner) || Lying(Home.Owner))
                {
                    // The message is logged at most once every 5 s.
                    if (Time.time > _keptAt)
                    {
                        _keptAt = Time.time + 5f;
                        VorehallaPlugin.Log.LogInfo(
                            "Stomach: not dismantling room, even though the player is outside — a grave or corpse remains inside.");
                    }
                }
                else Dismantle(Home, "player outside");
            }

            // Whether the player is still held: always without an owner or during the entry
            // grace; a missing host is waited for HostPatience seconds.
            static bool StillHeld(Player player, IVoreHost host)
            {
                if (VoreStomachRoom.Owner == ZDOID.None) return true;
                if (JustEntered) return true;
                if (host == null)
                {
                    if (_hostLostAt < 0f) _hostLostAt = Time.time;
                    // Patience is at least 1 s. The clock starts on the first call without a host
                    // and is reset once a host is found again.
                    return Time.time - _hostLostAt < Mathf.Max(1f, HostPatience);
                }
                _hostLostAt = -1f;
                return host.Holds(player);
            }

            static void Digest(Player player, float dt)
            {
                if (!VoreStomachRoom.Digests || player.IsDead()) return;
                var host = VoreHost.For(VoreStomachRoom.Owner);
                if (host == null && VoreStomachRoom.Owner != ZDOID.None && Time.time > _hostAt)
                {
                    _hostAt = Time.time + 5f;
                    VorehallaPlugin.Log.LogWarning(
                        $"Stomach: owner {VoreStomachRoom.Owner} not found in scene — digestion " +
                        "runs on defaults, predator's afflictions are not applied.");
                }

                if (!StillHeld(player, host))
                {
                    VorehallaPlugin.Log.LogInfo(host == null
                        ? $"Stomach: owner {VoreStomachRoom.Owner} not seen for over " + $"{HostPatience:0.#} s — exiting."
                        : $"Stomach: {host.Title} no longer holds — exiting.");
                    if (!Escape(player, out var why))
                        VorehallaPlugin.Log.LogWarning($"Stomach: failed to exit — {why}");
                    return;
                }

                if (host != null) host.Afflict(player, host.PoisonDue(ref _poisonAt));

                if (Time.time > _rateAt)
                {
                    _rateAt = Time.time + 5f;
                    VorehallaPlugin.Log.LogInfo(
                        "Stomach: owner " + (host != null ? host.Title : "NOT FOUND") + " " +
                        $"(id {VoreStomachRoom.Owner}, current {(Predator == ZDOID.None ? "empty" : "present")}), " +
                        "digests: " + (host != null ? host.Digests.ToString() : "by default, yes") + ", " +
                        $"pace {(host != null ? host.SecondsPerHealthPoint : PredatorStomach.DefaultSecondsPerHealthPoint):0.##} s " +
                        $"per point; player has {player.GetHealth():0.#} hp.");
                }

                if (host != null && !host.Digests) return;
                float pace = host != null ? host.SecondsPerHealthPoint : PredatorStomach.DefaultSecondsPerHealthPoint;
                // Example: at 2 s per point and 50 frames a second (dt 0.02), each frame takes
                // 0.01 hp, or 0.5 hp per second.
                float loss = dt / Mathf.Max(0.01f, pace);
                float left = player.GetHealth() - loss;
                // Above SurvivalFloor, health is set directly. Only the finishing blow below goes
                // through Damage.
                if (left > SurvivalFloor)
                {
                    player.SetHealth(left);
                    return;
                }

                // At the floor: finish off with one hit, at most once per FinishEvery.
                if (Time.time < _finishAt) return;
                _finishAt = Time.time + FinishEvery;
                var hit = new HitData();
                // The damage exceeds the remaining health by 10. Damage can still leave the player
                // alive, and the check below handles that case.
                hit.m_damage.m_damage = player.GetHealth() + 10f;
                hit.m_point = player.GetCenterPoint();
                hit.m_dir = Vector3.up;
                player.Damage(hit);

                if (!player.IsDead() && player.GetHealth() > 0f)
                {
                    if (Time.time > _undyingAt)
                    {
                        _undyingAt = Time.time + 5f;
                        VorehallaPlugin.Log.LogInfo(
                            $"Stomach: failed to finish off — player has {player.GetHealth():0.#} hp " +
                            "and won't die (invulnerable). Staying inside; the only way out is breaking through the wall.");
                    }
                    return;
                }

                // The owner is read before Untrack, so Bequeath and Retire receive the stomach
                // just left.
                var owner = VoreStomachRoom.Owner;
                Untrack(player);
                VorehallaPlugin.Log.LogInfo("Stomach: player digested to death.");
                // Bequeath runs before Retire, so graves already carried out do not keep the room
                // standing.
                Bequeath(owner);
                Retire(owner);
            }

            // Stops foreign colliders near the room from touching the player.
            void Ghost(Player player)
            {
                if (player.m_collider == null) return;
                _sweepTimer -= Time.deltaTime;
                if (_sweepTimer > 0f) return;
                _sweepTimer = SweepInterval;

                // A sphere of twice the room's span, checked once every SweepInterval rather than
                // every frame.
                float radius = Home.Size.Span * 2f;
                // Center is the local player's own room. Ghost runs only after Update has checked
                // that this keeper's Home is that room.
                foreach (var other in Physics.OverlapSphere(Center, radius))
                {
                    if (other == null || other == player.m_collider) continue;
                    // The room's own shell and floor keep colliding with the player.
                    if (other.transform.IsChildOf(transform)) continue;
                    if (!_passed.Add(other.GetInstanceID())) continue;
                    // The ignore stays in force after the player leaves. _passed keeps each
                    // collider from being handled twice.
                    Physics.IgnoreCollision(other, player.m_collider, true);
                }
            }

            // Pulls a player who has drifted past HoldWithin back inside and cancels their
            // outward velocity.
            void Contain(Player player)
            {
                var at = player.transform.position;
                if (at.y < Sky) return;

                var c = Home.Centre;
                var d = Home.Size.Unrolled(at - c);
                var r = Mathf.Max(0.01f, Home.Size.Radius);
                var vy = Mathf.Max(0.01f, Home.Size.Radius * Home.Size.Stretch);
                var u = new Vector3(d.x / r, d.y / vy, d.z / r);
                var n = u.magnitude;
                // The same measure as Confine, with HoldWithin as the limit: 1 is the plain wall,
                // so 0.85 keeps the player at 85% of the way out along the line from the centre.
                if (n <= HoldWithin || n < 0.0001f) return;

                var k = u / n * HoldWithin;
                var back = c + Home.Size.Rolled(new Vector3(k.x * r, k.y * vy, k.z * r));
                player.transform.position = back;
                if (player.m_body != null)
                {
                    player.m_body.position = back;
                    // Outward is taken straight from the centre, not along the wall's normal. Only
                    // the part of the velocity moving outward is removed, so sliding along the
                    // wall is kept.
                    var outward = (at - c).normalized;
                    var vel = player.m_body.linearVelocity;
                    float along = Vector3.Dot(vel, outward);
                    if (along > 0f) player.m_body.linearVelocity = vel - outward * along;
                }
                // Reset so a later drop is counted from the pulled-back height.
                player.m_maxAirAltitude = back.y;
                VorehallaPlugin.Trace($"[stomach] player pulled back inside: was {n:0.##} shares");
            }

            void Update()
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                Curtain(player);

                // While the pin lasts nothing else runs; the player is put back at _pinAt every
                // frame.
                if (Time.time < _pinUntil)
                {
                    VoreStomachRoom.Place(player, _pinAt);
                    player.m_maxAirAltitude = _pinAt.y;
                    return;
                }

                // A room that is not the local player's own only waits to be swept, once the
                // player is out of it and not teleporting.
                if (Home == null || Home != Mine)
                {
                    if (RemoveWhenEmpty && !player.IsTeleporting()) Sweep();
                    return;
                }

                var scene = ZNetScene.instance;
                var go = scene != null ? scene.FindInstance(Home.Owner) : null;
                var sync = VoreSync.For(Home.Owner);
                // A peer that does not own the sync record follows the centre the record tells.
                // The owner, or a peer with no record, drags the room after the predator.
                if (sync != null && !sync.Owner && sync.TryCentre(out var told)) Align(Home.Owner, told);
                else if (go != null) Follow(Home.Owner, go.transform.position);

                // Contain runs before the Sky check below, and returns on its own when the player
                // is below Sky.
                Contain(player);

                var pos = player.transform.position;
                if (pos.y < Sky)
                {
                    if (RemoveWhenEmpty && !player.IsTeleporting()) Sweep();
                    return;
                }

                Ghost(player);
                Digest(player, Time.deltaTime);
                // Once removal is pending, the carry-back below is skipped so the player is not
                // pulled back in.
                if (RemoveWhenEmpty) return;

                // Carried far from the room: put back on its floor.
                var off = pos - Home.Centre;
                // Beyond Span + 3 m the player is put 1.5 m above the floor at the room's centre.
                if (off.magnitude <= Home.Size.Span + 3f) return;
                player.transform.position = Home.Centre + new Vector3(0f, Home.FloorY + 1.5f, 0f);
                if (player.m_body != null) player.m_body.linearVelocity = Vector3.zero;
                VorehallaPlugin.Trace("[stomach] player put back on the floor: was carried far away");
            }
        }

        public enum Shape
        {
            Sac = 0,
            Box = 1,
        }
    }
}
