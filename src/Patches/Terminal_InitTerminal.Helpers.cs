/*
 * Turns console command words into settings for the stomach room, its water, charge and grab
 * attacks and belly shaping, and finds the object nearest the local player. The readers walk the
 * arguments left to right. A keyword that takes values consumes them by advancing the index, so
 * the next pass lands on the following keyword. Settings are written straight into static fields
 * or into the tuning object the caller passes, so they take effect as each word is read.
 * GrabCommand combines reading with a search for the nearest stomach and its grab component.
 * AttachBellies adds a belly component to every stomach that lacks one.
 */
using System;
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    internal static partial class Terminal_InitTerminal
    {
        /// <summary>
        /// Returns true only if at least one setting marked as changed was touched. The boil,
        /// boilmax, boillife, sun, reflect, fog, sunlight, hold, follow, camera and ambient
        /// settings update their values but leave the flag alone, as do unrecognised words.
        /// </summary>
        private static bool ReadRoomSettings(Terminal.ConsoleEventArgs args, Terminal context)
        {
            // Stays false when there are no arguments after the command word, so an empty command
            // reports no change.
            var changed = false;
            // Index 0 is skipped, which matches Word below. Branches that read a value add to i so
            // that the value is not read again as a keyword.
            for (var i = 1; i < args.Length; i++)
            {
                // Only the keyword is lowercased. Names taken as values (bubbles, mat, matname)
                // keep the case they were typed in, because they read args[i + 1] directly.
                var word = args[i].ToLowerInvariant();
                // If a keyword's value does not parse, its branch is skipped and the chain falls
                // through to the final else. For example, "radius abc" reports "radius" and then
                // "abc" on the next pass. The only clamps are on segments, where 5.7 truncates to
                // 5 and is raised to 8, and boilmax, where negatives become 0.
                if (word == "sac") { VoreStomachRoom.Kind = VoreStomachRoom.Shape.Sac; changed = true; }
                else if (word == "box") { VoreStomachRoom.Kind = VoreStomachRoom.Shape.Box; changed = true; }
                else if (word == "radius" && Number(args, i + 1, out var v)) { VoreStomachRoom.Radius = v; i++; changed = true; }
                else if (word == "stretch" && Number(args, i + 1, out v)) { VoreStomachRoom.Stretch = v; i++; changed = true; }
                else if (word == "turn" && Number(args, i + 1, out v)) { VoreStomachRoom.Turn = v; i++; changed = true; }
                else if (word == "segments" && Number(args, i + 1, out v)) { VoreStomachRoom.Segments = Mathf.Max(8, (int)v); i++; changed = true; }
                else if (word == "lumps" && Number(args, i + 1, out v)) { VoreStomachRoom.Lumpiness = v; i++; changed = true; }
                else if (word == "spire" && Number(args, i + 1, out v)) { VoreStomachRoom.PoleLift = v; i++; changed = true; }
                else if ((word == "spirespan" || word == "sidespire") && Number(args, i + 1, out v)) { VoreStomachRoom.PoleSpan = v; i++; changed = true; }
                else if (word == "spireround" && Number(args, i + 1, out v)) { VoreStomachRoom.PoleRound = v; i++; changed = true; }
                else if (word == "tiling" && Number(args, i + 1, out v)) { VoreStomachRoom.Tiling = v; i++; changed = true; }
                else if (word == "speed" && Number(args, i + 1, out v)) { VoreStomachRoom.LumpSpeed = v; i++; changed = true; }
                else if (word == "floor" && i + 1 < args.Length) { VoreStomachRoom.KeepFloor = args[i + 1].ToLowerInvariant() == "on"; i++; changed = true; }
                // "on"/"off" for whether there is any light at all, and a number for how much; 0 means off.
                else if (word == "light" && i + 1 < args.Length)
                {
                    // Lowercased once here so the word test in the non-numeric branch ignores
                    // case.
                    var state = args[i + 1].ToLowerInvariant();
                    // A number sets both the intensity and the on/off state. "light 0" turns the
                    // light off, and "light 2.5" turns it on at 2.5. A word only switches the
                    // light and keeps the old intensity, and any word other than "on" turns it
                    // off.
                    if (Number(args, i + 1, out v)) { VoreStomachRoom.LightIntensity = v; VoreStomachRoom.Lit = v > 0f; }
                    else VoreStomachRoom.Lit = state == "on";
                    // The value is consumed whether it was read as a number or as a word.
                    i++; changed = true;
                }
                else if (word == "depth" && Number(args, i + 1, out v)) { VoreStomachRoom.FloorDepth = v; i++; changed = true; }
                else if (word == "water" && i + 1 < args.Length)
                {
                    // Unlike light, any numeric level turns water on, even 0 or a negative value.
                    // Only the word form can turn it off, and any word except "on" does.
                    if (Number(args, i + 1, out v)) { VoreStomachRoom.WaterLevel = v; VoreStomachRoom.Water = true; }
                    else VoreStomachRoom.Water = args[i + 1].ToLowerInvariant() == "on";
                    // Consumes the level or word in both branches, as light does.
                    i++; changed = true;
                }
                // Seconds between new bubbles, how many may be alive at once, and how long each one lives.
                else if (word == "boil" && Number(args, i + 1, out v)) { VoreStomachWater.BoilInterval = v; i++; }
                else if (word == "boilmax" && Number(args, i + 1, out v)) { VoreStomachWater.MaxBubbles = Mathf.Max(0, (int)v); i++; }
                else if (word == "boillife" && Number(args, i + 1, out v)) { VoreStomachWater.BubbleLife = v; i++; }
                else if (word == "bubbles" && i + 1 < args.Length) { VoreStomachWater.BoilEffect = args[i + 1]; i++; changed = true; }
                // "off" means an opaque fill.
                else if (word == "clear" && i + 1 < args.Length) { VoreStomachWater.Transparent = args[i + 1].ToLowerInvariant() != "off"; i++; changed = true; }
                else if (word == "waterdepth" && Number(args, i + 1, out v)) { VoreStomachWater.Depth = v; i++; changed = true; }
                else if (word == "watercolor" && i + 3 < args.Length && Number(args, i + 1, out var r) && Number(args, i + 2, out var g) && Number(args, i + 3, out var b))
                { VoreStomachWater.Tint = new Color(r, g, b, 1f); i += 3; changed = true; }
                else if (word == "sun" && i + 1 < args.Length) { VoreStomachRoom.BlockSun = args[i + 1].ToLowerInvariant() != "on"; i++; }
                else if (word == "reflect" && i + 1 < args.Length) { VoreStomachRoom.BlockReflections = args[i + 1].ToLowerInvariant() != "on"; i++; }
                else if (word == "fog" && i + 1 < args.Length) { VoreStomachRoom.BlockFog = args[i + 1].ToLowerInvariant() != "on"; i++; }
                else if (word == "sunlight" && i + 3 < args.Length && Number(args, i + 1, out r) && Number(args, i + 2, out g) && Number(args, i + 3, out b))
                { VoreStomachRoom.SunReplacement = new Color(r, g, b, 1f); i += 3; }
                else if (word == "shroud" && i + 1 < args.Length) { VoreStomachRoom.Shroud = args[i + 1].ToLowerInvariant() == "on"; i++; changed = true; }
                else if (word == "shroudscale" && Number(args, i + 1, out v)) { VoreStomachRoom.ShroudScale = v; i++; changed = true; }
                else if (word == "hold" && Number(args, i + 1, out v)) { VoreStomachRoom.HoldWithin = v; i++; }
                else if (word == "follow" && Number(args, i + 1, out v)) { VoreStomachRoom.FollowWithin = v; i++; }
                else if (word == "margin" && Number(args, i + 1, out v)) { VoreStomachRoom.ColliderMargin = v; i++; changed = true; }
                else if (word == "camera" && Number(args, i + 1, out v)) { VoreStomachRoom.CameraWithin = v; i++; }
                else if (word == "ambient" && i + 3 < args.Length && Number(args, i + 1, out r) && Number(args, i + 2, out g) && Number(args, i + 3, out b))
                { VoreStomachRoom.Ambient = new Color(r, g, b, 1f); i += 3; }
                // "-" clears it.
                else if (word == "matname" && i + 1 < args.Length) { VoreStomachRoom.MaterialNamed = args[i + 1] == "-" ? "" : args[i + 1]; i++; changed = true; }
                else if (word == "mat" && i + 1 < args.Length) { VoreStomachRoom.MaterialFrom = args[i + 1]; i++; changed = true; }
                else if (word == "color" && i + 3 < args.Length && Number(args, i + 1, out r) && Number(args, i + 2, out g) && Number(args, i + 3, out b))
                {
                    // Components are stored as typed, with no clamping, and alpha is forced to 1.
                    // All three numbers must parse. "color 1 0" fails this test, so "color", "1"
                    // and "0" are each reported as not understood.
                    VoreStomachRoom.Tint = new Color(r, g, b, 1f); i += 3; changed = true;
                }
                else
                {
                    // Parsing carries on after an unknown word. Context may be null, and then the
                    // word is dropped without a message.
                    context?.AddString("Vorehalla: didn't understand — " + args[i]);
                }
            }
            // Earlier settings stay applied even when later words were rejected.
            return changed;
        }

        /// <summary>
        /// Checks whether a word appears anywhere after the command word. The arguments are
        /// lowercased but the word passed in is not, so a caller must pass it in lowercase or it
        /// can never match.
        /// </summary>
        private static bool Word(Terminal.ConsoleEventArgs args, string word)
        {
            // Stops at the first match. Position and repeats do not matter.
            for (var i = 1; i < args.Length; i++) if (args[i].ToLowerInvariant() == word) return true;
            // Also reached when the command has no arguments.
            return false;
        }

        /// <summary>
        /// Help text for the belly keywords. It is rebuilt on each call and mainly names the
        /// keywords ReadBelly accepts.
        /// </summary>
        private static string BellyHelp(string who) =>
            "Vorehalla: " + who + " belly. <n> — size; then optionally: " +
            "back N — pull back, down N — lower toward the belly (meters), " +
            "ashare N — anchor strength (0 — turn it off, to watch a single bone), " +
            "second BoneName/off — second bone, share N — how much weaker it is, " +
            "third BoneName/off — third bone, tshare N — how much weaker it is, " +
            "sags on/off — tilt as a whole, angles are kept; " +
            "alone on/off — whether to hold chain neighbors in place while the bone grows; " +
            "usag N — tilt share at the TOP of the belly (0 — the top rounds upward); " +
            "sag N — anchor tilt IN DEGREES, 0 — no rotation; " +
            "sag2 N / sag3 N — same for the second and third bones, " +
            "ball N — cylinder(0) or sphere(1): does the belly grow in height, " +
            "pitch N — tilt the whole belly down by N degrees, " +
            "scale N — how many times more generous to count the bulge itself, " +
            "grow N — inflation strength, taper N — how much weaker the belly's ends are (1 even, 0.5 half), " +
            "bone N — inflation strength via the bone (when meshes are closed for reading), " +
            "tilt N — the bone's own maximum rotation angle, " +
            "blean N — the same, but via a turn of the growth direction (the bone doesn't rotate), " +
            "tiltat N — at what belly size the angle is taken, " +
            "bbelly N / bside N / blong N — where the bone grows: toward the belly, sideways, along the body, " +
            "bdrop N — how many meters it pulls toward the belly per unit, " +
            "balone 0/1 — whether to hold neighboring bones in place, " +
            "prone/upright — model pose, number — region, side N — lateral limit, " +
            "long N — region length along the body, bone name — anchor";

        // Nearest creature that isn't a player.
        private static Character NearestAny()
        {
            // Without a local player there is no point to measure from, so the search gives up at
            // once.
            var player = Player.m_localPlayer;
            if (player == null) return null;
            Character best = null;
            // Starts at float.MaxValue so the first candidate found always wins the comparison.
            var bestDistance = float.MaxValue;
            // Scans every Character in the scene on each call. Sort mode None gives no fixed
            // order, so which of two equally distant creatures wins is not defined.
            foreach (var character in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                // Skips destroyed objects, which compare equal to null under Unity, and every
                // player, including the local one.
                if (character == null || character.IsPlayer()) continue;
                var distance = Vector3.Distance(character.transform.position, player.transform.position);
                // The comparison is strict, so a later creature at the same distance does not
                // replace the current best.
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = character;
            }
            // Null when no non-player creature exists.
            return best;
        }

        // Nearest creature of the given prefab, not a player.
        private static Character NearestOf(string prefabName)
        {
            // Same nearest-by-distance scan as NearestAny, with an added filter on prefab name.
            var player = Player.m_localPlayer;
            // A null or empty name returns null at once instead of matching nothing.
            if (player == null || string.IsNullOrEmpty(prefabName)) return null;
            Character best = null;
            var bestDistance = float.MaxValue;
            foreach (var character in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None))
            {
                if (character == null || character.IsPlayer()) continue;
                // The prefab name the game reports is compared without regard to case, so "Boar"
                // and "boar" pick the same creature.
                if (!Utils.GetPrefabName(character.gameObject).Equals(prefabName, StringComparison.OrdinalIgnoreCase)) continue;
                var distance = Vector3.Distance(character.transform.position, player.transform.position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = character;
            }
            return best;
        }

        // Nearest other living player.
        private static Character NearestPlayer()
        {
            // Measures from the local player and returns null without one.
            var player = Player.m_localPlayer;
            if (player == null) return null;
            Character best = null;
            var bestDistance = float.MaxValue;
            // Only the game's player list is scanned, not every Character in the scene.
            foreach (var other in Player.GetAllPlayers())
            {
                // Skips the local player itself and dead players, so a corpse is never picked.
                if (other == null || other == player || other.IsDead()) continue;
                var distance = Vector3.Distance(other.transform.position, player.transform.position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = other;
            }
            return best;
        }

        /// <summary>
        /// Generic over the stomach type, so callers get the concrete component back without a
        /// cast. Distance is measured to the component's own transform.
        /// </summary>
        private static T Nearest<T>() where T : PredatorStomach {
            var player = Player.m_localPlayer;
            // No local player means no reference point, so the result is null.
            if (player == null) return null;
            T best = null;
            var bestDistance = float.MaxValue;
            // Unlike the creature searches, there is no null check in this loop.
            foreach (var stomach in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                var distance = Vector3.Distance(stomach.transform.position, player.transform.position);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = stomach;
            }
            // Null when no stomach of type T exists in the scene.
            return best;
        }

        // Unknown words are simply left alone.
        private static void ReadCharge(string word, float value, Vorehalla.Core.ChargeTuning set)
        {
            // Matching ignores case. An unknown word leaves the set untouched, and because the
            // method returns nothing, the caller cannot tell that it was ignored.
            switch (word.ToLowerInvariant())
            {
                case "stomp": set.StompAngle = value; break;
                // Stored as a float like the other values, so a fractional count is accepted as
                // typed.
                case "beats": set.Stomps = value; break;
                case "nod": set.NodAngle = value; break;
                case "aim": set.Aim = value; break;
                case "chase": set.Chase = value; break;
                case "run": set.RunSpeed = value; break;
                case "reach": set.Reach = value; break;
                case "trigger": set.TriggerRange = value; break;
                case "prey": set.PreyRange = value; break;
                case "cool": set.Cooldown = value; break;
                case "chance": set.Chance = value; break;
                case "wait": set.MissedWait = value; break;
            }
        }

        /// <summary>
        /// Help for the charge pairs. The keyword list matches the cases ReadCharge handles.
        /// </summary>
        private static string ChargeHelp(string who) =>
            "Vorehalla: charge numbers (" + who + ") in pairs. " +
            "stomp N — hoof swing, beats N — how many stomps during the wind-up, nod N — nod swing, " +
            "aim N — how long the wind-up lasts, chase N — chase distance cap, reach N — from what " +
            "distance it connects, trigger N — from what distance it approaches a human, prey N — " +
            "from what distance it goes for an animal, cool N — cooldown, chance N — share of " +
            "charges among approaches (0..1), wait N — how long to wait, if the roll didn't hit. " +
            "run N is kept out of habit, but does nothing: run speed comes from the creature itself";

        /// <summary>
        /// One-line summary of a charge set. "0.#" keeps at most one decimal, so 12.34 prints as
        /// 12.3 and 12 prints as 12. "0.##" keeps two.
        /// </summary>
        private static string TellCharge(string who, Vorehalla.Core.ChargeTuning set) =>
            $"Vorehalla: {who} — hoof {set.StompAngle:0.#}° x{set.Stomps:0.#}, " +
            $"nod {set.NodAngle:0.#}°, wind-up {set.Aim:0.##} s, " +
            $"chase {set.Chase:0.##} s, reach {set.Reach:0.##}, " +
            $"charges from {set.TriggerRange:0.#} (from {set.PreyRange:0.#} at an animal), " +
            $"cooldown {set.Cooldown:0.##} s, share {set.Chance:0.##} with a wait of {set.MissedWait:0.##} s";

        /// <summary>
        /// Help for GrabCommand. The keywords here match the flags and pairs that method reads.
        /// </summary>
        private static string GrabHelp(string who) =>
            "Vorehalla: grab (" + who + ") — instead of a strike, the game's gesture plays " +
            "\"picked up off the ground and sent to the mouth\". " +
            "show — show it on the nearest one, off/on — return the normal strike or swap it in again. " +
            "Pairs: from N — which second of the clip to start at, hit N — how many seconds until it " +
            "connects, fade N — how long the transition takes, speed N — speed, " +
            "len N — how long to hold the gesture, pause N — how long the grab occupies the " +
            "creature for; carry/nocarry — whether to carry the prey in its hand (always the left " +
            "one), cup N — height correction, calong N — from the wrist to the fingers, as a share " +
            "of the hand, letgo N — how long after swallowing it lets go, " +
            "crange N and cangle N — who it can reach; " +
            "steady/nosteady — whether to hold the direction during the grab; " +
            "clip Clip Name — which gesture (the name runs to the end of the line, spaces are allowed in it)";

        /// <summary>
        /// Applies the command words to the grab set, then finds the nearest TStomach and its
        /// TGrab. It can play the gesture on that creature and then prints the current settings.
        /// The settings are changed even when no creature is nearby.
        /// </summary>
        private static void GrabCommand<TStomach, TGrab>(Terminal.ConsoleEventArgs args, Vorehalla.Core.GrabTuning set, string who)
            where TStomach : PredatorStomach where TGrab : Vorehalla.Core.GrabAttack
        {
            // Playing is deferred until after all words are read, so "show" uses the settings
            // given later on the same line.
            var show = false;
            // "clip" takes the rest of the line as the name, joined with single spaces in the
            // original case, and ends the loop. In "clip Grab Attack speed 1", the clip becomes
            // "Grab Attack speed 1" and speed is not set.
            for (var i = 1; i < args.Length; i++)
            {
                // Unknown words are never reported here. Flags that fail to match and keywords
                // without a parsable value are passed over without a message.
                var word = args[i].ToLowerInvariant();
                if (word == "show") show = true;
                else if (word == "off") set.Enabled = false;
                else if (word == "on") set.Enabled = true;
                else if (word == "carry") set.Carry = true;
                else if (word == "nocarry") set.Carry = false;
                else if (word == "steady") set.Steady = true;
                else if (word == "nosteady") set.Steady = false;
                else if (word == "clip" && i + 1 < args.Length) { set.Clip = string.Join(" ", args.Args, i + 1, args.Length - i - 1); i = args.Length; }
                else if (Number(args, i + 1, out var v))
                {
                    // The next argument is parsed as a number before the keyword is checked. For
                    // an unknown word, the default's continue moves to the next pass of the for
                    // loop without consuming the number. That number is then read as a word and
                    // dropped.
                    switch (word)
                    {
                        case "from": set.From = v; break;
                        case "hit": set.Hit = v; break;
                        case "fade": set.Fade = v; break;
                        case "speed": set.Speed = v; break;
                        case "len": set.Length = v; break;
                        case "pause": set.Pause = v; break;
                        case "cup": set.CarryUp = v; break;
                        case "calong": set.CarryAlong = v; break;
                        case "letgo": set.LetGo = v; break;
                        case "crange": set.CarryRange = v; break;
                        case "cangle": set.CarryAngle = v; break;
                        default: continue;
                    }
                    // Reached only from a matched case, and skips the value just stored.
                    i++;
                }
            }
            // The search runs even without "show", because the bone report at the end needs the
            // grab component.
            var where = Nearest<TStomach>();
            // Null both when there is no stomach and when the nearest stomach has no TGrab. The
            // nearest stomach is not passed over in favour of a farther one that has a grab.
            var grab = where != null ? where.GetComponent<TGrab>() : null;
            if (show)
            {
                if (grab == null)
                {
                    args.Context?.AddString("Vorehalla: no " + who + " nearby");
                    // Returns before printing the summary, although the words above have already
                    // changed the set.
                    return;
                }
                // Through the creature's own animator when it has one, otherwise the grab's own playback.
                var animator = grab.GetComponent<global::ZSyncAnimation>();
                // Fires the set's animation trigger on the creature's synced animator. The grab
                // plays its own Show only when no such animator is attached.
                if (animator != null) animator.SetTrigger(set.Animation);
                else grab.Show();
            }
            // The summary always reflects the set as it stands after this command. The donor part
            // appears only when Donor is non-empty.
            args.Context?.AddString(
                "Vorehalla: grab " + (set.Enabled ? "ours" : "game strike") + " — gesture '" + set.Clip + "'" +
                (string.IsNullOrEmpty(set.Donor) ? "" : " (borrowed from '" + set.Donor + "')") +
                $" from {set.From:0.##} s, " +
                $"transition {set.Fade:0.##} s, speed {set.Speed:0.##}, " +
                $"held {set.Length:0.##} s, connects after {set.Hit:0.##} s, " +
                $"other strikes held back for {set.Pause:0.##} s; " +
                "in hand " + (set.Carry ? "carries" : "doesn't carry") +
                $" (left, along the hand {set.CarryAlong:0.##}, " +
                $"correction {set.CarryUp:0.##} m, " +
                $"reaches {set.CarryRange:0.##} m in a cone of {set.CarryAngle:0.#}°, " +
                $"lets go after {set.LetGo:0.##} s), " +
                "direction " + (set.Steady ? "held" : "not held"));
            // Prints the grab's Bones text when a grab was found. Otherwise it notes that only the
            // numbers were reported.
            args.Context?.AddString(grab != null ? "Vorehalla: " + grab.Bones
                : "Vorehalla: no " + who + " nearby, only checked the numbers");
        }

        /// <summary>
        /// Help for the bones listing. It is a fixed sentence with the creature name inserted.
        /// </summary>
        private static string BonesHelp(string who) =>
            "Vorehalla: " + who + " model rig — meshes and bones with their positions. " +
            "Used to pick the anchor bone for the belly; the list also goes to the log";

        /// <summary>
        /// Reading starts at the given index, so a caller can skip leading words such as a size.
        /// Every word processed counts toward the result, including words that end up as anchors.
        /// The result is therefore true exactly when from is before the end of the arguments.
        /// </summary>
        private static bool ReadBelly(Terminal.ConsoleEventArgs args, int from, Vorehalla.Dev.BellyTuning set)
        {
            var any = false;
            for (var i = from; i < args.Length; i++)
            {
                // Lowercased for matching. The anchor fallback below uses args[i] so that a bone
                // name keeps its case.
                var word = args[i].ToLowerInvariant();
                // Stores the lowercased word itself, so Pose only ever holds "prone" or "upright".
                if (word == "prone" || word == "upright") { set.Pose = word; }
                else if (word == "flip" && Number(args, i + 1, out var v)) { set.Backwards = v > 0.5f; i++; }
                else if (word == "side" && Number(args, i + 1, out v)) { set.Lateral = v; i++; }
                else if (word == "long" && Number(args, i + 1, out v)) { set.Along = v; i++; }
                else if (word == "back" && Number(args, i + 1, out v)) { set.Back = v; i++; }
                else if (word == "down" && Number(args, i + 1, out v)) { set.Down = v; i++; }
                else if (word == "share" && Number(args, i + 1, out v)) { set.SecondShare = v; i++; }
                else if (word == "ashare" && Number(args, i + 1, out v)) { set.AnchorShare = v; i++; }
                else if (word == "usag" && Number(args, i + 1, out v)) { set.UpperSag = v; i++; }
                else if (word == "sags" && i + 1 < args.Length) { set.SagOn = args[i + 1].ToLowerInvariant() != "off"; i++; }
                else if (word == "alone" && i + 1 < args.Length) { set.BoneAlone = args[i + 1].ToLowerInvariant() != "off"; i++; }
                else if (word == "sag" && Number(args, i + 1, out v)) { set.Sag = Vorehalla.Dev.BellyTuning.Slope(v); i++; }
                else if (word == "sag2" && Number(args, i + 1, out v)) { set.SecondSag = Vorehalla.Dev.BellyTuning.Slope(v); i++; }
                else if (word == "sag3" && Number(args, i + 1, out v)) { set.ThirdSag = Vorehalla.Dev.BellyTuning.Slope(v); i++; }
                else if (word == "grow" && Number(args, i + 1, out v)) { set.Growth = v; i++; }
                else if (word == "taper" && Number(args, i + 1, out v)) { set.EndTaper = v; i++; }
                else if (word == "wide" && Number(args, i + 1, out v)) { set.SideGrowth = v; i++; }
                else if (word == "ball" && Number(args, i + 1, out v)) { set.Ball = v; i++; }
                else if (word == "pitch" && Number(args, i + 1, out v)) { set.Pitch = v; i++; }
                else if (word == "scale" && Number(args, i + 1, out v)) { set.BulgeScale = v; i++; }
                else if (word == "bone" && Number(args, i + 1, out v)) { set.BoneGrowth = v; i++; }
                else if (word == "tilt" && Number(args, i + 1, out v)) { set.BoneTilt = v; i++; }
                else if (word == "tiltat" && Number(args, i + 1, out v)) { set.TiltAtFull = v; i++; }
                else if (word == "blean" && Number(args, i + 1, out v)) { set.BoneLean = v; i++; }
                else if (word == "bbelly" && Number(args, i + 1, out v)) { set.BoneBelly = v; i++; }
                else if (word == "bside" && Number(args, i + 1, out v)) { set.BoneSide = v; i++; }
                else if (word == "blong" && Number(args, i + 1, out v)) { set.BoneAlong = v; i++; }
                else if (word == "bdrop" && Number(args, i + 1, out v)) { set.BoneDrop = v; i++; }
                else if (word == "balone" && Number(args, i + 1, out v)) { set.BoneAlone = v > 0.5f; i++; }
                else if (word == "tshare" && Number(args, i + 1, out v)) { set.ThirdShare = v; i++; }
                else if (word == "second" && i + 1 < args.Length) { set.Second = args[i + 1].ToLowerInvariant() == "off" ? "" : args[i + 1]; i++; }
                else if (word == "third" && i + 1 < args.Length) { set.Third = args[i + 1].ToLowerInvariant() == "off" ? "" : args[i + 1]; i++; }
                // Anything else is the anchor — a number picks the region; a
                // bone name picks that bone instead.
                else
                {
                    // Invariant like every other number the terminal reads — a comma locale would
                    // otherwise take "0.5" in for 5.
                    if (float.TryParse(word, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var number)) set.Region = number;
                    else set.Anchor = args[i];
                }
                // Set for every word, including those taken as region or anchor.
                any = true;
            }
            // False only when there was nothing at or after the start index.
            return any;
        }

        /// <summary>
        /// Adds TBelly to each TStomach's object that has none and returns how many it added. A
        /// second call straight after the first adds nothing and returns 0, because GetComponent
        /// then finds the earlier one.
        /// </summary>
        private static int AttachBellies<TStomach, TBelly>()
            where TStomach : Vorehalla.Core.PredatorStomach
            where TBelly : Vorehalla.Dev.CreatureBelly
        {
            var attached = 0;
            foreach (var stomach in UnityEngine.Object.FindObjectsByType<TStomach>(FindObjectsSortMode.None))
            {
                // Only the stomach's own object is checked. A belly on a parent or child does not
                // count.
                if (stomach.GetComponent<TBelly>() != null) continue;
                stomach.gameObject.AddComponent<TBelly>();
                attached++;
            }
            return attached;
        }
    }
}
