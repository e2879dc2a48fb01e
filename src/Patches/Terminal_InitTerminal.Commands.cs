/*
 * Registers the Vorehalla developer console commands in one pass, after the game's terminal has
 * initialised. Each command is a Terminal.ConsoleCommand whose lambda reads the typed words from
 * ConsoleEventArgs and answers through args.Context?.AddString. Most follow a few shapes: spawn a
 * prefab through PredatorProbe or SeaProbe and report, freeze or free one kind through
 * PredatorProbe.Stop, read key–value pairs into static tuning fields and echo them back, or find
 * the nearest component of a type and act on it. The tuning values are static fields of the
 * gameplay types, so a change reaches every live instance and stays until changed again. Helpers
 * such as Number, BellyCommand, BonesCommand and Nearest, and the fields _registered and
 * _painting, belong to this partial class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Vorehalla.Core;
using Vorehalla.Data;
using Vorehalla.Dev;

namespace Vorehalla.Patches
{
    /// <summary>
    /// Registers console commands. Done after InitTerminal, otherwise
    /// UpdateCommandList simply won't see them.
    /// </summary>
    internal static partial class Terminal_InitTerminal
    {
        /// <summary>
        /// Every command is built here, and each object is dropped right after construction,
        /// because building it is what enters it into the terminal's command table. None of the
        /// lambdas runs now: each runs later, when its name is typed, and reads the static tuning
        /// fields as they stand at that moment, so values set by one command are seen by the next.
        /// </summary>
        private static void Postfix()
        {
            // The flag is set before the first command is built, so a repeated InitTerminal call
            // returns here at once and no command is constructed and registered a second time.
            if (_registered) return;
            _registered = true;

            new Terminal.ConsoleCommand(
                "vorehalla_dump",
                "Vorehalla: dump creatures (HP, mass, size) and drop tables into dump/",
                args =>
                {
                    // The try keeps a failing dump inside the command: the console gets the
                    // one-line message and the plugin log gets the whole exception with its stack.
                    try
                    {
                        // Run hands back the path of the written file and the number of creatures
                        // written, unpacked as a tuple.
                        var (path, n) = CreatureDumper.Run();
                        // Context is the terminal the line was typed into. The null-conditional
                        // call keeps a command from throwing when it runs without one, and every
                        // reply in this file is written the same way.
                        args.Context?.AddString($"Vorehalla: creatures dumped — {n}");
                        args.Context?.AddString(path);
                    }
                    catch (Exception ex)
                    {
                        args.Context?.AddString("Vorehalla: dump failed — " + ex.Message);
                        VorehallaPlugin.Log.LogError(ex);
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_sync",
                "Vorehalla: what other clients know about nearby creatures",
                args =>
                {
                    // Before a world is loaded there is no local player, so the command stops with
                    // a message instead of reading components from a null.
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: player not loaded"); return; }

                    // The three components are looked up separately and each may be missing on its
                    // own. Every use below checks only its own one, so a player with a stomach but
                    // no messenger still gets the stomach line.
                    var mine = me.GetComponent<VoreSync>();
                    var mineStomach = me.GetComponent<VoreStomach>();
                    var mineBelly = me.GetComponent<VoreBelly>();

                    // Without this player's own VoreSync nothing sends this belly to other
                    // clients, which is what the first line reports in that case.
                    args.Context?.AddString(mine == null
                        ? "me: no messenger — belly not visible to others"
                        : "me: " + mine.Describe());

                    // The second line appears only with a stomach, and the belly part is appended
                    // only when VoreBelly exists too. The 0.## format prints up to two decimals,
                    // so a volume of 2.5 shows as 2.5 and one of 3 shows as 3.
                    if (mineStomach != null)
                        args.Context?.AddString($"   inside {mineStomach.Count} " +
                            $"(people {mineStomach.Guests}), " +
                            $"volume {mineStomach.TotalVolume:0.##}, weight {mineStomach.TotalWeight:0.#}" +
                            (mineBelly != null ? $", belly shown {mineBelly.CurrentBulge:0.##} ({mineBelly.Method})" : ""));

                    var others = new List<VoreSync>();
                    // VoreSync.Live is read directly instead of searching the scene. A destroyed
                    // component still in it compares equal to null under Unity's equality, so such
                    // entries are skipped, and so is this player's own messenger.
                    foreach (var s in VoreSync.Live)
                    {
                        if (s == null || s == mine) continue;
                        // Only messengers within 64 m of the local player are kept, measured as
                        // straight-line distance between the two transforms, with height included.
                        if (Vector3.Distance(s.transform.position, me.transform.position) > 64f) continue;
                        others.Add(s);
                    }
                    // Sorts nearest first. The comparer recomputes both distances on every
                    // comparison rather than caching them.
                    others.Sort((a,b) => Vector3.Distance(a.transform.position, me.transform.position)
                        .CompareTo(Vector3.Distance(b.transform.position, me.transform.position)));

                    // With nobody in range the command ends after the lines about this player.
                    if (others.Count == 0)
                    {
                        args.Context?.AddString("nobody nearby with a messenger");
                        return;
                    }
                    // The header counts everyone in range, while the loop stops at 20 entries:
                    // with 25 in range it prints "nearby 25:" followed by the 20 nearest.
                    args.Context?.AddString($"nearby {others.Count}:");
                    for (int i = 0; i < others.Count && i < 20; i++)
                    {
                        // The same distance the sort used, recomputed for the printed line with
                        // one decimal.
                        float d = Vector3.Distance(others[i].transform.position, me.transform.position);
                        args.Context?.AddString($"  {d:0.#} m — {others[i].Describe()}");
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_stomach",
                "Vorehalla: show stomach contents",
                args =>
                {
                    var me = Player.m_localPlayer;
                    // s is null both when there is no player and when the player has no
                    // VoreStomach, and the one message covers both cases.
                    var s = me != null ? me.GetComponent<VoreStomach>() : null;
                    if (s == null) { args.Context?.AddString("Vorehalla: no stomach — player not loaded"); return; }
                    args.Context?.AddString($"Vorehalla: inside {s.Count}, volume {s.TotalVolume:0.##}, weight {s.TotalWeight:0.#}");
                    // The belly line is optional; a player with a stomach but no VoreBelly still
                    // gets the full contents list.
                    var belly = me.GetComponent<VoreBelly>();
                    if (belly != null)
                        args.Context?.AddString($"  belly: bulge {belly.CurrentBulge:0.##}, method — {belly.Method}");
                    var list = s.Contents;
                    // Contents is walked from its last entry to its first and numbered with
                    // list.Count - i, so the last entry prints as number 1. With three entries: i
                    // = 2 prints "1.", i = 1 prints "2.", i = 0 prints "3.". An empty stomach
                    // prints only the header line.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        var c = list[i];
                        args.Context?.AddString($"  {list.Count - i}. {c.Prefab} hp={c.Health:0.#} lvl={c.Level} " +
                                     $"volume={c.Volume:0.##} weight={c.Weight:0.#}");
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_release_all",
                "Vorehalla: release everything from the stomach",
                args =>
                {
                    var me = Player.m_localPlayer;
                    var s = me != null ? me.GetComponent<VoreStomach>() : null;
                    // A missing player and a missing stomach give the same short message, and
                    // nothing is released.
                    if (s == null) { args.Context?.AddString("Vorehalla: no stomach"); return; }
                    // The reply is whatever ReleaseAll returns, printed as it is after "released".
                    args.Context?.AddString($"Vorehalla: released {s.ReleaseAll()}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_rig",
                "Vorehalla: dump skeleton and animator rig into dump/rig.txt",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: player not loaded"); return; }
                    // RigProbe.Run's returned text becomes the reply. A throw is caught so that it
                    // reaches both the console and the plugin log, instead of escaping the command
                    // with nothing printed.
                    try { args.Context?.AddString("Vorehalla: " + RigProbe.Run(me)); }
                    catch (Exception ex)
                    {
                        args.Context?.AddString("Vorehalla: rig probe crashed — " + ex.Message);
                        VorehallaPlugin.Log.LogError(ex);
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_cloth",
                "Vorehalla: what drives the player's meshes — cloth or belly. Report in dump/cloth.txt",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: player not loaded"); return; }
                    // Same shape as vorehalla_rig, using ClothProbe: its returned text is the
                    // reply, and an exception goes to the console as a message and to the log in
                    // full.
                    try { args.Context?.AddString("Vorehalla: " + ClothProbe.Run(me)); }
                    catch (Exception ex)
                    {
                        args.Context?.AddString("Vorehalla: cloth probe crashed — " + ex.Message);
                        VorehallaPlugin.Log.LogError(ex);
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_anim",
                "Vorehalla: play the grab gesture without swallowing anything",
                args =>
                {
                    var me = Player.m_localPlayer;
                    // The gesture component lives on the player. With no player or no
                    // VoreGrabAnimation the command stops before anything plays.
                    var anim = me != null ? me.GetComponent<VoreGrabAnimation>() : null;
                    if (anim == null) { args.Context?.AddString("Vorehalla: animation component not found"); return; }
                    // Only the grab gesture is played, through PlayNetworked; nothing is
                    // swallowed, so the animation can be checked on its own.
                    anim.PlayNetworked();
                    args.Context?.AddString("Vorehalla: gesture started");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_belly",
                "Vorehalla: lock belly size for inspection. Argument — bulge (0 none, 1.6 matches volume 5). No argument — clear the lock",
                args =>
                {
                    var me = Player.m_localPlayer;
                    // The lock lives on this player's VoreBelly, so one must exist before any
                    // argument is read.
                    var belly = me != null ? me.GetComponent<VoreBelly>() : null;
                    if (belly == null) { args.Context?.AddString("Vorehalla: belly component not found"); return; }

                    // With no argument, -1 is written, the value that hands the bulge back to the
                    // volume-driven computation. A typed -1 cannot do this, because typed numbers
                    // are clamped to 0 below.
                    if (args.Length < 2)
                    {
                        belly.DebugOverride = -1f;
                        args.Context?.AddString("Vorehalla: lock cleared, belly is computed from volume again");
                        return;
                    }
                    // Parsing uses the invariant culture, so the decimal separator must be a dot:
                    // "1.6" reads on any system, while "1,6" fails and is echoed back. The replies
                    // format with the current culture, so they may print a comma.
                    if (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                    { args.Context?.AddString("Vorehalla: didn't understand the number — " + args[1]); return; }

                    // Negative input becomes 0, so "-1" locks a flat belly rather than clearing
                    // the lock. Example: "vorehalla_belly 1.6" locks the bulge at 1.6.
                    belly.DebugOverride = Mathf.Max(0f, b);
                    args.Context?.AddString($"Vorehalla: belly locked at bulge {belly.DebugOverride:0.##}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie",
                "Vorehalla: spawn Vorekyrie — a copy of the fallen valkyrie using the intro valkyrie model. Spawns alive: flies and pounces. Arguments: still — frozen, to inspect it; number — belly size",
                args =>
                {
                    var me = Player.m_localPlayer;
                    // The new creature is placed relative to the local player, so there must be
                    // one.
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }

                    bool still = false;
                    float bulge = 0f;
                    // Words are read in any order from index 1. "still" matches in any letter
                    // case; every word that parses as a number overwrites bulge, so the last one
                    // wins, and other words are ignored. Example: "vorehalla_vorekyrie 2 still 3"
                    // gives still = true and bulge = 3.
                    for (int i = 1; i < args.Length; i++)
                    {
                        if (args[i].ToLowerInvariant() == "still") still = true;
                        else if (float.TryParse(args[i], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var size)) bulge = size;
                    }

                    // The command's "still" is its own to decide: applying it straight
                    // away, inside Spawn, overwrote the telegraph — we saw that, the
                    // creature appears and takes off at once, with nothing between.
                    VorekyrieSwallow.Enabled = !still;

                    // Spawn gets still and the bulge as well. The Enabled switch set just above is
                    // static, the same one vorehalla_vorekyrie_stop sets, so its value holds for
                    // every VorekyrieSwallow, not only the one spawned now.
                    var go = Vorekyrie.Spawn(me, still, bulge);
                    // A null result means the assembly failed; the reply sends the reader to the
                    // log for the reason.
                    if (go == null)
                        args.Context?.AddString("Vorehalla: assembly failed — details in the log");
                    else
                    {
                        // Any bulge of zero or below counts as no size given, and the reply then
                        // points at vorehalla_vorekyrie_belly instead of naming a size.
                        args.Context?.AddString("Vorehalla: Vorekyrie spawned (" +
                            (still ? "frozen" : "alive, with a pounce") + ")" +
                            (bulge > 0f
                                ? $", belly {bulge:0.##}"
                                : ", belly set via vorehalla_vorekyrie_belly"));

                        // Summary is an optional extra line; when it is empty or null nothing more
                        // is printed.
                        if (!string.IsNullOrEmpty(Vorekyrie.Summary))
                            args.Context?.AddString("Vorehalla: " + Vorekyrie.Summary);
                    }
                });

            // BellyCommand is shared by every creature belly command in this file. The two type
            // arguments pick which stomach and belly components it works with, the Setup object
            // carries that kind's tuning, and the last string names the kind in the replies.
            // BellyHelp builds the matching help text from the same name.
            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie_belly",
                BellyHelp("Vorekyrie"),
                args => BellyCommand<VorekyrieStomach, VorekyrieBelly>(args, VorekyrieBelly.Setup, "Vorekyrie"));

            // The pounce on its own, for tuning: find it, wind up, aim, dive and swallow.
            // Normally it starts when someone comes close.
            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie_attack",
                "Vorehalla: make the nearest Vorekyrie pounce on you right now. show N — hold the pounce turn for tuning the tilt, free — release it. In pairs: wind N, aim N, dive N, rise N, sway N, pitch N — correction for the model's front, hover N, range N, alert N, forget N — how many seconds it keeps a lost prey, grab N, cooldown N, lunge N — share of pounces against claws (humans only), claw N — claw reach, clawdamage N, clawspeed N — approach speed, clawwait N — hold before approaching, clawstall N — patience without closing in, clawstand N — at how many steps it stands, clawhover N — how much higher than prey, clawdescend N — height tolerance, guard N — damage from a lunge taken on a shield, clawdelay N — right claw's lag, swipe — swing the claws in place, no damage, clawcurl N — how far the spring coils, clawangle0 N, clawangle1 N, clawangle2 N — hip, knee and foot curl, clawsnap N — straightening, clawease N — strike acceleration steepness, clawstrike0/1/2 N — overshoot shares of the swing (zero for claws, just a return), clawhold N — how long it holds outstretched, clawspurn N — how long it ignores what was dropped, belly N — belly gain per unit of volume, escape N — health share to flee, cap N — belly cap, prey N — prey volume cap, purge N — health share below which it throws up",
                args =>
                {
                    var me = Player.m_localPlayer;
                    // The pounce is aimed at the local player, and distances are measured from it,
                    // so there must be one.
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }

                    VorekyrieSwallow target = null;
                    float best = float.MaxValue;
                    // Picks the nearest of all loaded VorekyrieSwallow components, with no
                    // distance cap, so a lone one far away is still chosen. Because of the strict
                    // comparison, the first one found is kept when two are equally close.
                    foreach (var v in UnityEngine.Object.FindObjectsByType<VorekyrieSwallow>(FindObjectsSortMode.None))
                    {
                        float d = Vector3.Distance(v.transform.position, me.transform.position);
                        if (d >= best) continue;
                        best = d; target = v;
                    }
                    // With none loaded the command returns here, before the pair loop, so tuning
                    // words on this line are not applied either.
                    if (target == null) { args.Context?.AddString("Vorehalla: no Vorekyrie nearby"); return; }

                    // "show" must be the first word. It holds the pounce turn through ShowDive
                    // and, when the next word parses as a number, sets DivePitch. It returns at
                    // once, so any pairs after it on the same line are not read.
                    if (args.Length > 1 && args[1].ToLowerInvariant() == "show")
                    {
                        VorekyrieSwallow.ShowDive = true;
                        if (Number(args, 2, out var amount))
                            VorekyrieSwallow.DivePitch = amount;
                        args.Context?.AddString($"Vorehalla: holding the pounce turn, tilt {VorekyrieSwallow.DivePitch:0.#}. " +
                            "Release — vorehalla_vorekyrie_attack free");
                        return;
                    }
                    // "free" must also be the first word; it only clears ShowDive and leaves every
                    // tuning value as it is.
                    if (args.Length > 1 && args[1].ToLowerInvariant() == "free")
                    {
                        VorekyrieSwallow.ShowDive = false;
                        args.Context?.AddString("Vorehalla: turn released"); return;
                    }

                    // In pairs, so you can walk through the tempo without a restart.
                    int i = 1;
                    // Reads key–value pairs from index 1. Example: "wind 0.5 dive 0.3" sets
                    // TimeWind = 0.5 at i = 1 and TimeDive = 0.3 at i = 3, then stops at i = 5. A
                    // lone last word has no value after it and is never taken as a key here, which
                    // is how a trailing "swipe" gets past this loop.
                    while (i + 1 < args.Length)
                    {
                        // When the value does not parse, the loop steps one word instead of two,
                        // so the pairing realigns. Example: "wind x aim 1": at i = 1 "x" fails, at
                        // i = 2 "aim" fails as a value, and at i = 3 "aim 1" sets TimeAim = 1.
                        if (!Number(args, i + 1, out var n)) { i++; continue; }
                        // A key the switch does not know still uses up its number, and nothing is
                        // reported. Every setting here is a static field, so it applies to every
                        // Vorekyrie and lasts until changed again.
                        switch (args[i].ToLowerInvariant())
                        {
                            case "wind":    VorekyrieSwallow.TimeWind     = n; break;
                            case "aim":     VorekyrieSwallow.TimeAim      = n; break;
                            case "dive":    VorekyrieSwallow.TimeDive     = n; break;
                            case "rise":    VorekyrieSwallow.TimeRise     = n; break;
                            case "sway":    VorekyrieSwallow.Sway         = n; break;
                            case "hover":   VorekyrieSwallow.HoverHeight  = n; break;
                            case "range":   VorekyrieSwallow.TriggerRange = n; break;
                            case "alert":   VorekyrieSwallow.AlertRange   = n; break;
                            case "forget":  VorekyrieSwallow.ForgetDelay  = n; break;
                            case "claw":    VorekyrieClaw.Range           = n; break;
                            case "clawdamage": VorekyrieClaw.DamageMax    = n; break;
                            case "clawspeed":  VorekyrieClaw.ApproachSpeed = n; break;
                            case "clawwait":   VorekyrieClaw.Wait         = n; break;
                            case "clawstall":  VorekyrieClaw.Stall        = n; break;
                            case "clawspurn":  VorekyrieClaw.SpurnFor     = n; break;
                            case "lunge":      VorekyrieSwallow.LungeChance = n; break;
                            case "clawstand":  VorekyrieClaw.Stand        = n; break;
                            case "clawhover":  VorekyrieClaw.Hover        = n; break;
                            case "clawdescend": VorekyrieClaw.Descend     = n; break;
                            case "guard":   VorekyrieSwallow.GuardDamage  = n; break;
                            case "clawcurl":   VorekyrieClaw.Curl         = n; break;
                            // CurlAngles and StrikeShares are shared arrays, and each of these
                            // keys writes one slot, 0 to 2, leaving the other two alone.
                            case "clawangle0": VorekyrieClaw.CurlAngles[0] = n; break;
                            case "clawangle1": VorekyrieClaw.CurlAngles[1] = n; break;
                            case "clawangle2": VorekyrieClaw.CurlAngles[2] = n; break;
                            case "clawsnap":   VorekyrieClaw.Snap         = n; break;
                            case "clawease":   VorekyrieClaw.SnapEase     = n; break;
                            case "clawstrike0": VorekyrieClaw.StrikeShares[0] = n; break;
                            case "clawstrike1": VorekyrieClaw.StrikeShares[1] = n; break;
                            case "clawstrike2": VorekyrieClaw.StrikeShares[2] = n; break;
                            case "clawhold":   VorekyrieClaw.Hold         = n; break;
                            case "clawdelay": VorekyrieClaw.Offset        = n; break;
                            case "pitch":   VorekyrieSwallow.DivePitch    = n; break;
                            case "grab":    VorekyrieSwallow.HitRadius    = n; break;
                            case "cooldown": VorekyrieSwallow.Cooldown    = n; break;
                            // The last five keys write static fields of PredatorStomach and
                            // VoreStomachWalls rather than of the Vorekyrie types.
                            case "belly":   PredatorStomach.BulgePerVolume = n; break;
                            case "escape":  VoreStomachWalls.EscapeShare   = n; break;
                            case "cap":     PredatorStomach.DefaultMaxBulge = n; break;
                            case "prey":    PredatorStomach.DefaultMaxPrey  = n; break;
                            case "purge":   PredatorStomach.DefaultPurgeShare = n; break;
                        }
                        i += 2;
                    }

                    // The claw on its own: so the snapping back can be tuned in the air,
                    // where it's free to look at, rather than against a moving player.
                    if (Word(args, "swipe"))
                    {
                        // Reached only when Word finds "swipe" among the words. The pair loop has
                        // already run, so its values are in effect for this swing. The return
                        // keeps Begin from running, so no pounce starts, and a false from
                        // Rehearse, or a missing claw component, gives the fallback message.
                        var swing = target.GetComponent<VorekyrieClaw>();
                        args.Context?.AddString(swing != null && swing.Rehearse(me)
                            ? $"Vorehalla: claw swing — windup {VorekyrieClaw.Curl:0.##} s " +
                              "over " + string.Join(" / ", VorekyrieClaw.CurlAngles) + " deg., strike " +
                              $"{VorekyrieClaw.Snap:0.##} s with overshoot of " +
                              string.Join(" / ", VorekyrieClaw.StrikeShares) + " of the windup, right claw lags by " +
                              $"{VorekyrieClaw.Offset:0.##} s"
                            : "Vorehalla: nothing to swing with — no claw bones, or it's already attacking");
                        return;
                    }

                    // Begin starts the pounce on the local player. The reply reads the static
                    // timings after this line's pairs were applied, and prints the distance found
                    // by the search above.
                    target.Begin(me);
                    args.Context?.AddString($"Vorehalla: pounce from {best:0.#} m — approach {VorekyrieSwallow.TimeRise:0.##}, " +
                        $"windup {VorekyrieSwallow.TimeWind:0.##}, aim {VorekyrieSwallow.TimeAim:0.##}, " +
                        $"dive {VorekyrieSwallow.TimeDive:0.##}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie_paint",
                "Vorehalla: repaint Vorekyrie by variant — plain's accent and eye into green, star's (mountain) body into grey and accent into blue, plains' body into sand with the accent and eye left at their original red — leaving the golden tunic as it is throughout. Pairs: palette star|plains|plain — whose colors the other pairs tune (star is the mountain one, plains is the two-star one, plain is the meadow default), hue N — target hue in degrees (124 is the Fader's green), window N — half-width of the red window, edge N — the soft rim beyond it, floor N — saturation floor, sat N and val N — multipliers for saturation and value, lift <low> <high> — the range the body brightness is stretched into, tinthue N — target hue the body is tinted to, tintsat N — target saturation the body is tinted to (0 is grey), tint on|off — whether the body is tinted at all. colors — what hues the texture really has and how many of them the window takes, keep <bones> — bones the repaint leaves alone (the claw is the same red as the feather, only the bone tells them apart; names come from vorehalla_vorekyrie_trim list), dump — write the texture, the current selection mask and a bone map into dump/, off — bring the original texture back, on — repaint",
                args =>
                {
                    // Every loaded VorekyriePaint is collected. The settings are shared, but Apply
                    // and Restore run on each of them, and with none loaded the command ends
                    // before the palette is chosen.
                    var paints = UnityEngine.Object.FindObjectsByType<VorekyriePaint>(FindObjectsSortMode.None);
                    if (paints.Length == 0) { args.Context?.AddString("Vorehalla: no Vorekyrie nearby"); return; }

                    // The palette first: colors, dump, keep and the pairs all work on the one picked here.
                    for (int i = 1; i + 1 < args.Length; i++)
                    {
                        // Scans every word for "palette" before anything else, so the choice holds
                        // for the branch picked below. Only "star" and "plains" are named; any
                        // other word, a typo included, selects Plain. The choice is kept in
                        // _painting, so later calls without "palette" keep editing the same one.
                        if (args[i].ToLowerInvariant() != "palette") continue;
                        string which = args[i + 1].ToLowerInvariant();
                        _painting = which == "star" ? VorekyriePalette.Star
                            : which == "plains" ? VorekyriePalette.Plains
                            : VorekyriePalette.Plain;
                    }
                    var painting = _painting;
                    // Only the first word selects colors, dump, keep or off; any other first word,
                    // "on" included, falls through to the pair reading.
                    string first = args.Length > 1 ? args[1].ToLowerInvariant() : "";

                    if (first == "colors")
                    {
                        // colors and dump read only paints[0], the first VorekyriePaint found, and
                        // each line goes both to the console and, tagged, to the log.
                        foreach (var s in paints[0].Hues(painting))
                        { args.Context?.AddString(s); VorehallaPlugin.Log.LogInfo("[hues] " + s); }
                        return;
                    }
                    if (first == "dump")
                    {
                        foreach (var s in paints[0].Dump(painting))
                        { args.Context?.AddString(s); VorehallaPlugin.Log.LogInfo("[paint dump] " + s); }
                        return;
                    }
                    if (first == "keep")
                    {
                        var names = new List<string>();
                        // Every word after "keep" is taken as a bone name. The list replaces the
                        // palette's Keep outright, so "keep" with no names leaves nothing
                        // excluded.
                        for (int j = 2; j < args.Length; j++) names.Add(args[j]);
                        painting.Keep = names;
                        int pixels = 0;
                        // Apply runs on each Vorekyrie, and pixels keeps the count returned by the
                        // last one, not a sum over all of them.
                        foreach (var p in paints) pixels = p.Apply(painting);
                        args.Context?.AddString(names.Count > 0
                            ? "Vorehalla: left alone — " + string.Join(", ", names.ToArray()) + $"; pixels repainted {pixels}"
                            : $"Vorehalla: nothing is left alone now; pixels repainted {pixels}");
                        return;
                    }
                    if (first == "off")
                    {
                        // "off" clears the shared Enabled switch and restores each texture; the
                        // palette's values are kept for the next repaint.
                        VorekyriePaint.Enabled = false;
                        foreach (var p in paints) p.Restore();
                        args.Context?.AddString("Vorehalla: the original texture is back");
                        return;
                    }

                    // Pairs from index 1, two words per step. Example: "hue 124 sat 1.2" sets Hue
                    // = 124 at i = 1 and Saturation = 1.2 at i = 3. A key that the switch does not
                    // know, or whose value fails to parse, is skipped together with its value;
                    // "palette star" at index 1 is skipped this way.
                    for (int i = 1; i + 1 < args.Length; i += 2)
                    {
                        switch (args[i].ToLowerInvariant())
                        {
                            case "hue":    if (Number(args, i + 1, out var hue))    painting.Hue = hue; break;
                            case "window": if (Number(args, i + 1, out var window)) painting.Window = window; break;
                            case "edge":   if (Number(args, i + 1, out var edge))   painting.Edge = edge; break;
                            case "floor":  if (Number(args, i + 1, out var floor))  painting.Floor = floor; break;
                            case "sat":    if (Number(args, i + 1, out var sat))    painting.Saturation = sat; break;
                            case "val":    if (Number(args, i + 1, out var val))    painting.Value = val; break;
                            // lift takes two numbers, so its extra i++ plus the loop's i += 2
                            // steps over three words: in "lift 0.2 0.9 hue 120" hue is read at i =
                            // 4. Both numbers must parse for either to be set.
                            case "lift":   if (Number(args, i + 1, out var lo) && Number(args, i + 2, out var hi))
                                           { painting.LiftLow = lo; painting.LiftHigh = hi; } i++; break;
                            case "tinthue": if (Number(args, i + 1, out var tintHue)) painting.TintHue = tintHue; break;
                            case "tintsat": if (Number(args, i + 1, out var tintSat)) painting.TintSaturation = tintSat; break;
                            // Any word other than "off" after "tint" turns tinting on, so "tint
                            // yes" and "tint 1" both count as on.
                            case "tint": painting.Tint = args[i + 1].ToLowerInvariant() != "off"; break;
                        }
                    }
                    // Every line that gets here, with pairs, with "on" or with no words at all,
                    // turns the repaint on and applies the current palette to every Vorekyrie. n
                    // is the last one's count, as with keep.
                    VorekyriePaint.Enabled = true;
                    int n = 0;
                    foreach (var p in paints) n = p.Apply(painting);
                    args.Context?.AddString(
                        $"Vorehalla: palette {painting.Name}, hue {painting.Hue:0.#} deg, " +
                        $"window +-{painting.Window:0.#} with a {painting.Edge:0.#} edge, " +
                        $"floor {painting.Floor:0.##}, " +
                        $"saturation x{painting.Saturation:0.##}, " +
                        $"value x{painting.Value:0.##} — pixels repainted {n}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie_cut",
                "Vorehalla: hide everything hanging off one bone — to find the right one by trial. Bone by name (several allowed — a piece straddling two bones is cut only by the pair), extras — the whole auxiliary chain at once, share N — weight threshold, colors — what colors exist on the model, color R G B [tolerance] — add a color cutout, nocolor — bones only, patch or hole — patch or cut the colored spot, restore — bring the mesh back whole. Names come from vorehalla_vorekyrie_trim list",
                args =>
                {
                    // Works on every loaded VorekyrieTrim. The settings it writes are static
                    // fields of VorekyrieTrim, shared with vorehalla_vorekyrie_trim, so each
                    // command sees what the other left.
                    var trims = UnityEngine.Object.FindObjectsByType<VorekyrieTrim>(FindObjectsSortMode.None);
                    if (trims.Length == 0) { args.Context?.AddString("Vorehalla: no Vorekyrie nearby"); return; }

                    // No word at all, or "restore", turns trimming off and restores each mesh.
                    if (args.Length < 2 || args[1].ToLowerInvariant() == "restore")
                    {
                        VorekyrieTrim.Enabled = false;
                        foreach (var t in trims) t.Restore();
                        args.Context?.AddString("Vorehalla: mesh restored whole");
                        return;
                    }

                    // "share" needs a number that parses; without one the word falls through to
                    // the last branch below and "share" is taken as a bone name. The reply's count
                    // is the last Apply's.
                    if (args[1].ToLowerInvariant() == "share" && Number(args, 2, out var amount))
                    {
                        VorekyrieTrim.Share = amount;
                        int cut = 0;
                        foreach (var t in trims) cut = t.Apply();
                        args.Context?.AddString($"Vorehalla: weight threshold {amount:0.##}, " +
                            $"triangles removed {cut}");
                        return;
                    }
                    if (args[1].ToLowerInvariant() == "colors")
                    {
                        // What colors exist on the model, so the cutout can be tuned rather
                        // than guessed.
                        foreach (var s in trims[0].Colors())
                        {
                            args.Context?.AddString(s);
                            VorehallaPlugin.Log.LogInfo("[colors] " + s);
                        }
                        return;
                    }
                    // "color" needs three channels that parse after it, five words in all;
                    // otherwise it too falls through and the whole line is read as a bone list.
                    // The optional fifth word is the tolerance.
                    if (args[1].ToLowerInvariant() == "color" && args.Length >= 5
                        && Number(args, 2, out var r) && Number(args, 3, out var g)
                        && Number(args, 4, out var b))
                    {
                        // The tolerance is 0.25 when the fifth word is absent or does not parse.
                        // Example: "color 0.8 0.1 0.1" cuts with 0.25, and "color 0.8 0.1 0.1 0.4"
                        // with 0.4.
                        float tolerance = Number(args, 5, out var tol) ? tol : 0.25f;
                        int cut = 0;
                        // CutByColor runs on each trim, and the reply shows the count from the
                        // last one.
                        foreach (var t in trims)
                            cut = t.CutByColor(new Color(r, g, b), tolerance);
                        args.Context?.AddString($"Vorehalla: by color {r:0.##} {g:0.##} {b:0.##} " +
                            $"with tolerance {tolerance:0.##} triangles removed {cut}");
                        return;
                    }
                    // The remaining first words are flags or bones. nocolor, patch and hole change
                    // one flag and keep the bone list; extras takes its bones from the first
                    // trim's Extras; any other first word makes every word from index 1 a bone
                    // name, replacing the list. Every one of these paths then applies.
                    if (args[1].ToLowerInvariant() == "nocolor") VorekyrieTrim.UseColor = false;
                    else if (args[1].ToLowerInvariant() == "patch") VorekyrieTrim.PatchColor = true;
                    else if (args[1].ToLowerInvariant() == "hole") VorekyrieTrim.PatchColor = false;
                    else if (args[1].ToLowerInvariant() == "extras")
                        VorekyrieTrim.Bones = new List<string>(trims[0].Extras());
                    else { VorekyrieTrim.Bones = new List<string>(); for (int i = 1; i < args.Length; i++) VorekyrieTrim.Bones.Add(args[i]); }
                    VorekyrieTrim.UseBox = false;   // a box left over from the other command would hide the change
                    // Setting Enabled here switches trimming back on after a restore, so the Apply
                    // below uses the bones, colour flags and Share together.
                    VorekyrieTrim.Enabled = true;
                    int removed = 0;
                    foreach (var t in trims) removed = t.Apply();
                    // removed is the count from the last Apply; zero gets its own wording, naming
                    // the bones that matched no triangle.
                    args.Context?.AddString(removed > 0
                        ? $"Vorehalla: triangles hidden {removed} — bone " + string.Join(", ", VorekyrieTrim.Bones)
                        : "Vorehalla: on bone " + string.Join(", ", VorekyrieTrim.Bones) +
                          " nothing there — not a single triangle");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie_trim",
                "Vorehalla: cut the robe and belt out of the Vorekyrie mesh. Takes what falls on the right bones, AND inside the box. list — vertices by bone; box x0 y0 z0 x1 y1 z1 — region as fractions of size; nobox — no region; words — bone names; off — restore the mesh whole",
                args =>
                {
                    // Same set of VorekyrieTrim components and the same static settings as
                    // vorehalla_vorekyrie_cut.
                    var trims = UnityEngine.Object.FindObjectsByType<VorekyrieTrim>(FindObjectsSortMode.None);
                    if (trims.Length == 0) { args.Context?.AddString("Vorehalla: no Vorekyrie nearby"); return; }

                    string first = args.Length > 1 ? args[1].ToLowerInvariant() : "";

                    // list reads the first trim only; its lines go to the console and, tagged, to
                    // the log.
                    if (first == "list")
                    {
                        foreach (var s in trims[0].List())
                        {
                            args.Context?.AddString(s);
                            VorehallaPlugin.Log.LogInfo("[trim] " + s);
                        }
                        return;
                    }

                    // "off" disables trimming and restores each mesh; bones and box settings stay
                    // for the next call.
                    if (first == "off")
                    {
                        VorekyrieTrim.Enabled = false;
                        foreach (var t in trims) t.Restore();
                        args.Context?.AddString("Vorehalla: mesh restored whole");
                        return;
                    }

                    // box needs all six numbers to parse. A short or broken box falls to the last
                    // branch, so "box" and the numbers typed become the bone list. From and To are
                    // fractions of the model's size.
                    if (first == "box" && args.Length >= 8
                        && Number(args, 2, out var x0) && Number(args, 3, out var y0) && Number(args, 4, out var z0)
                        && Number(args, 5, out var x1) && Number(args, 6, out var y1) && Number(args, 7, out var z1))
                    {
                        VorekyrieTrim.From = new Vector3(x0, y0, z0);
                        VorekyrieTrim.To = new Vector3(x1, y1, z1);
                        VorekyrieTrim.UseBox = true;
                    }
                    else if (first == "nobox") VorekyrieTrim.UseBox = false;
                    else if (args.Length > 1)
                    {
                        // Any other words replace the bone list. With no words nothing changes,
                        // and the current settings are simply applied again.
                        VorekyrieTrim.Bones = new List<string>();
                        for (int i = 1; i < args.Length; i++) VorekyrieTrim.Bones.Add(args[i]);
                    }

                    // Enabled is set on every path that reaches here, so even "nobox" re-enables
                    // trimming that "off" had turned off.
                    VorekyrieTrim.Enabled = true;
                    int cut = 0;
                    foreach (var t in trims) cut = t.Apply();
                    // The count is the last Apply's; the box prints as "none" when UseBox is off.
                    args.Context?.AddString($"Vorehalla: triangles removed {cut}; " +
                        "bones " + string.Join(", ", VorekyrieTrim.Bones) +
                        "; box " + (VorekyrieTrim.UseBox
                            ? $"[{VorekyrieTrim.From.x:0.##} {VorekyrieTrim.From.y:0.##} {VorekyrieTrim.From.z:0.##}]" +
                              $"..[{VorekyrieTrim.To.x:0.##} {VorekyrieTrim.To.y:0.##} {VorekyrieTrim.To.z:0.##}]"
                            : "none"));
                });

            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie_stomach",
                "Vorehalla: what's inside nearby predators — prey, volume, belly size",
                args =>
                {
                    int n = 0;
                    // Lists every loaded PredatorStomach, of any kind and at any distance; n only
                    // counts them to pick the message for none.
                    foreach (var s in UnityEngine.Object.FindObjectsByType<PredatorStomach>(
                        FindObjectsSortMode.None))
                    {
                        args.Context?.AddString("Vorehalla: " + s.Describe());
                        n++;
                    }
                    if (n == 0) args.Context?.AddString("Vorehalla: no Vorekyrie nearby");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie_spawns",
                "Vorehalla: which natural Vorekyrie spawn entries are registered and under what conditions. Pairs tune the live entries so a spawn can be watched in minutes instead of an hour: chance N — percent per attempt, interval N — seconds between attempts, max N — how many may live nearby at once (the engine counts them by prefab, so any Vorekyrie around blocks every entry). restore — put the built-in numbers back",
                args =>
                {
                    // With the setting off the command does nothing: no tuning and no listing.
                    if (!VorekyrieSpawns.Enabled)
                    { args.Context?.AddString("Vorehalla: natural spawn is disabled by the setting."); return; }

                    // "restore" must be the first word, and the text Restore returns is the reply.
                    if (args.Length > 1 && args[1].ToLowerInvariant() == "restore")
                        args.Context?.AddString("Vorehalla: " + VorekyrieSpawns.Restore());
                    else
                    {
                        // Nullable values mark which settings the line actually gave, so Tune can
                        // leave the others untouched.
                        float? chance = null, interval = null;
                        int? max = null;
                        // Pairs from index 1. max is rounded to a whole count, so "max 2.6" gives
                        // 3. A key with a value that does not parse leaves its nullable at null.
                        for (int i = 1; i + 1 < args.Length; i += 2)
                        {
                            switch (args[i].ToLowerInvariant())
                            {
                                case "chance":   if (Number(args, i + 1, out var v))  chance   = v; break;
                                case "interval": if (Number(args, i + 1, out var v2)) interval = v2; break;
                                case "max":      if (Number(args, i + 1, out var v3)) max      = Mathf.RoundToInt(v3); break;
                            }
                        }
                        // Tune runs only when at least one value was read; a line of unknown words
                        // changes nothing and only lists.
                        if (chance != null || interval != null || max != null)
                            args.Context?.AddString("Vorehalla: " + VorekyrieSpawns.Tune(chance, interval, max));
                    }

                    // The listing follows in every case, so each tuning shows its result at once.
                    if (VorekyrieSpawns.Attached.Count == 0)
                        args.Context?.AddString("Vorehalla: no entries yet — they appear with the first zone.");
                    foreach (var entry in VorekyrieSpawns.Attached)
                        args.Context?.AddString("Vorehalla: " + VorekyrieSpawns.Describe(entry));

                    // Not a spawn entry at all, but part of the same decision: a cleared
                    // spot answers "why isn't one spawning here" in a way no number on a
                    // spawn entry can.
                    args.Context?.AddString("Vorehalla: " + VorekyrieClearings.Describe());
                });

            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie_stop",
                "Vorehalla: freeze all Vorekyrie so you can look them over. Argument go returns their flight and pounce",
                args =>
                {
                    // Only "go" as the first word resumes; no word, or any other word, freezes.
                    // The static Enabled switch is set first, then each loaded Vorekyrie has its
                    // AI and stomach components switched.
                    bool resume = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    VorekyrieSwallow.Enabled = resume;
                    int n = 0;
                    foreach (var v in UnityEngine.Object.FindObjectsByType<VorekyrieSwallow>(
                        FindObjectsSortMode.None))
                    {
                        // The whole brain, not the swallower alone: the hunt runs on
                        // BaseAI's own update.
                        foreach (var ai in v.GetComponentsInChildren<BaseAI>(true))
                            ai.enabled = resume;
                        // The stomach component is switched along with the AI; a disabled Unity
                        // component gets no Update calls until enabled again.
                        var stomach = v.GetComponent<VorekyrieStomach>();
                        if (stomach != null) stomach.enabled = resume;
                        n++;
                    }
                    // n counts the Vorekyrie found; zero gets the "nobody nearby" line.
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Vorekyrie nearby"
                        : $"Vorehalla: {n} — {(resume ? "flying and pouncing again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie_pose",
                "Vorehalla: posture for all Vorekyrie. on — hold the ready pose, off — pick it herself; belt or nobelt — restore or remove the belt, fold BoneName — collapse a bone live, unfold — restore everything. (idle in place, her own animation in flight). Then in pairs: idle N — idle lean, idlespeed N — below which speed counts as hovering, spine N — lean in the ready pose, head N — lowered gaze, wings N — wing turn, nose N — correction for where the model's snout is, look N — how far she turns with just the head, turn N — body turn speed, settle N — how far she turns in (share of look), blend N — how long it takes to blend into the pose (the model flaps its own wings)",
                args =>
                {
                    // want stays null unless "on" or "off" appears, and only then is Wanted
                    // written below; when both appear, the later one wins.
                    bool? want = null;
                    // Words are read one by one; "fold" and any setting key followed by a number
                    // also use up the word after them.
                    for (int i = 1; i < args.Length; i++)
                    {
                        string word = args[i].ToLowerInvariant();
                        if (word == "on") want = true;
                        else if (word == "off") want = false;
                        else if (word == "belt") VorekyriePosture.HideBelt = false;
                        else if (word == "nobelt") VorekyriePosture.HideBelt = true;
                        else if (word == "fold" && i + 1 < args.Length)
                        {
                            // Each loaded posture tries AddBelt with the named bone, and hit
                            // counts those that had it. HideBelt is set to true whether or not any
                            // bone was found.
                            int hit = 0;
                            foreach (var one in UnityEngine.Object.FindObjectsByType<VorekyriePosture>(
                                FindObjectsSortMode.None))
                                if (one.AddBelt(args[i + 1])) hit++;
                            VorekyriePosture.HideBelt = true;
                            args.Context?.AddString(hit > 0
                                ? $"Vorehalla: bone '{args[i + 1]}' collapsed on {hit}"
                                : "Vorehalla: no bone '" + args[i + 1] + "'");
                            // Skips the bone name, so it is not read as a keyword on the next
                            // pass.
                            i++;
                        }
                        else if (word == "unfold")
                        {
                            // unfold calls Unfold on every loaded posture and reports in one line,
                            // whatever each one held.
                            foreach (var one in UnityEngine.Object.FindObjectsByType<VorekyriePosture>(
                                FindObjectsSortMode.None))
                                one.Unfold();
                            args.Context?.AddString("Vorehalla: everything collapsed has been restored");
                        }
                        else if (Number(args, i + 1, out var n))
                        {
                            // A word followed by a number: a known key sets its static posture
                            // field, an unknown one is ignored, and either way the number is
                            // skipped by the i++ below.
                            switch (word)
                            {
                                case "spine":  VorekyriePosture.SpineLift = n; break;
                                case "idle":     VorekyriePosture.IdleSpine = n; break;
                                case "idlespeed": VorekyriePosture.IdleSpeed = n; break;
                                case "head":   VorekyriePosture.HeadBias = n; break;
                                case "wings":  VorekyriePosture.WingPitch = n; break;
                                case "nose":   VorekyriePosture.NoseOffset = n; break;
                                case "look":   VorekyriePosture.FreeLook = n; break;
                                case "turn":   VorekyriePosture.TurnSpeed = n; break;
                                case "blend":  VorekyriePosture.Blend = n; break;
                            }
                            i++;
                        }
                    }
                    // k counts all loaded postures, and each gets want when it was given.
                    int k = 0;
                    foreach (var v in UnityEngine.Object.FindObjectsByType<VorekyriePosture>(FindObjectsSortMode.None))
                    { if (want.HasValue) v.Wanted = want.Value; k++; }
                    // With none loaded, the settings above are still stored; only the report is
                    // skipped.
                    if (k == 0) { args.Context?.AddString("Vorehalla: no Vorekyrie nearby"); return; }
                    // The states come from a fresh search and are deduplicated, so three Vorekyrie
                    // in the same state show that state once.
                    var held = string.Join(", ", UnityEngine.Object.FindObjectsByType<VorekyriePosture>(
                        FindObjectsSortMode.None).Select(one => one.State).Distinct());
                    args.Context?.AddString($"Vorehalla: posture on {k} ({held}) — spine {VorekyriePosture.SpineLift:0.#} " +
                        $"in the ready pose and {VorekyriePosture.IdleSpine:0.#} idle, " +
                        $"head {VorekyriePosture.HeadBias:0.#}, " +
                        $"turn up to {VorekyriePosture.FreeLook:0.#} degrees");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_lox",
                "Vorehalla: spawn a Lox in front of you; still — frozen, number — belly size",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }

                    // Same parsing as vorehalla_vorekyrie: "still" anywhere in any case, and the
                    // last word that parses as a number sets the belly size.
                    bool still = false; float bulge = 0f;
                    for (int i = 1; i < args.Length; i++)
                    {
                        if (args[i].ToLowerInvariant() == "still") still = true;
                        else if (float.TryParse(args[i], NumberStyles.Float,
                                CultureInfo.InvariantCulture, out var v)) bulge = v;
                    }

                    // PredatorProbe.Spawn takes a prefab name, the player and the freeze flag, and
                    // returns the new object or null with the reason in note. The spawn commands
                    // below use it the same way with other prefab names.
                    var go = PredatorProbe.Spawn("Lox", me, still, out var note);
                    if (go == null) { args.Context?.AddString("Vorehalla: failed — " + note); return; }

                    if (bulge > 0f)
                    {
                        // The belly component is taken from the new Lox or added to it, then set
                        // directly; without a positive number no belly component is touched.
                        var belly = go.GetComponent<LoxBelly>() ?? go.AddComponent<LoxBelly>();
                        belly.SetBulge(bulge);
                    }

                    args.Context?.AddString("Vorehalla: Lox " + (still ? "frozen" : "spawned") +
                        (bulge > 0f ? $", belly {bulge:0.##}" : ""));
                });

            new Terminal.ConsoleCommand(
                "vorehalla_lox_belly",
                BellyHelp("Lox"),
                args => BellyCommand<LoxStomach, LoxBelly>(args, LoxBelly.Setup, "Lox"));

            new Terminal.ConsoleCommand(
                "vorehalla_bear_belly",
                BellyHelp("Bear"),
                args => BellyCommand<BearStomach, BearBelly>(args, BearBelly.Setup, "Bears"));

            // BonesCommand is shared by the bones commands; the type arguments pick the components
            // it works with, and the string names the kind in replies. BonesHelp builds the help
            // text from the same name.
            new Terminal.ConsoleCommand(
                "vorehalla_lox_bones",
                BonesHelp("Lox"),
                args => BonesCommand<LoxStomach, LoxBelly>(args, "Lox"));

            new Terminal.ConsoleCommand(
                "vorehalla_bear_bones",
                BonesHelp("Bear"),
                args => BonesCommand<BearStomach, BearBelly>(args, "Bears"));

            new Terminal.ConsoleCommand(
                "vorehalla_lox_stop",
                "Vorehalla: freeze all nearby Lox so you can look them over. Argument go returns their movement and hunting",
                args =>
                {
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    // PredatorProbe.Stop is generic on the stomach type: it freezes, or with go
                    // frees, the creatures carrying that stomach and returns the number the reply
                    // prints. The other _stop commands below work the same way.
                    int n = PredatorProbe.Stop<LoxStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Lox nearby" : $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_bear",
                "Vorehalla: spawn a Bear in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // The reply calls it Bear, while the prefab passed to Spawn is Bjorn; only the
                    // first word is checked for "still".
                    var go = PredatorProbe.Spawn("Bjorn", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Bear " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_nearest_anim",
                "Vorehalla: play an animation on the nearest creature. <name> — which one (attack1, attack_stomp and others from the attack dump), second word — prefab, if several different ones are nearby",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    // The clip name is required; a second word narrows the search to one prefab.
                    if (args.Length < 2)
                    { args.Context?.AddString("Vorehalla: need an animation name, e.g. attack1"); return; }

                    string clip = args[1];
                    string prefab = args.Length > 2 ? args[2] : null;

                    // Takes the nearest living character that is not a player, of any kind or of
                    // the named prefab. The prefab match ignores letter case and compares against
                    // Utils.GetPrefabName of the object; there is no distance cap.
                    Character target = null; float d = float.MaxValue;
                    foreach (var c in Character.GetAllCharacters())
                    {
                        if (c == null || c.IsPlayer() || c.IsDead()) continue;
                        if (prefab != null && !string.Equals(
                            Utils.GetPrefabName(c.gameObject), prefab,
                            StringComparison.OrdinalIgnoreCase)) continue;
                        float dd = Vector3.Distance(c.transform.position, me.transform.position);
                        if (dd >= d) continue;
                        d = dd; target = c;
                    }
                    if (target == null)
                    { args.Context?.AddString("Vorehalla: nobody suitable nearby"); return; }

                    // The trigger goes through the creature's ZSyncAnimation rather than through
                    // the Animator; without one nothing is fired.
                    var sync = target.GetComponent<ZSyncAnimation>();
                    if (sync == null)
                    {
                        args.Context?.AddString($"Vorehalla: {target.m_name} has no ZSyncAnimation");
                        return;
                    }
                    // The trigger name is not checked against the animator; the reply only
                    // confirms that SetTrigger was called, with the distance to the target.
                    sync.SetTrigger(clip);
                    args.Context?.AddString($"Vorehalla: {target.m_name} at {d:0.#} m — played '{clip}'");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_eikthyr",
                "Vorehalla: spawn Eikthyr in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // Eikthyr spawns from the prefab of the same name; as with the other spawns,
                    // only the first word can be "still".
                    var go = PredatorProbe.Spawn("Eikthyr", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Eikthyr " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_eikthyr_sit",
                "Vorehalla: Eikthyr's sit. show — show the animation on the nearest one, then pairs: drop N — how many degrees the haunches drop, sink N — how many meters it sinks (legs bend on their own, hooves stay on the ground), clear N — clearance above the ground, crouch N — how long it takes to sit, hold N — how long it holds the sit, rise N — how long it takes to stand, range N — from what distance, angle N — beyond what angle counts as 'behind'",
                args =>
                {
                    bool show = false;
                    int i = 1;
                    // Manual index: "show" steps one word, a known key with a number steps two,
                    // anything else steps one. Example: "foo 3 drop 10": "foo" has a number but is
                    // unknown, so it steps to "3", which has no number after it, steps to "drop",
                    // and PelvisDrop becomes 10.
                    while (i < args.Length)
                    {
                        string key = args[i].ToLowerInvariant();
                        if (key == "show") { show = true; i++; continue; }
                        if (!Number(args, i + 1, out var n)) { i++; continue; }
                        switch (key)
                        {
                            case "drop":   EikthyrSit.PelvisDrop = n; break;
                            case "clear":  EikthyrSit.Clearance  = n; break;
                            case "sink":   EikthyrSit.Sink       = n; break;
                            case "crouch": EikthyrSit.Crouch     = n; break;
                            case "hold":   EikthyrSit.Hold       = n; break;
                            case "rise":   EikthyrSit.Rise       = n; break;
                            case "range":  EikthyrSit.Range      = n; break;
                            case "angle":  EikthyrSit.RearAngle  = n; break;
                            default: i++; continue;
                        }
                        i += 2;
                    }
                    // The settings are applied before show, so the nearest Eikthyr plays with the
                    // values from the same line.
                    if (show)
                    {
                        var me = Player.m_localPlayer;
                        EikthyrSit target = null; float best = float.MaxValue;
                        foreach (var s in UnityEngine.Object.FindObjectsByType<EikthyrSit>(FindObjectsSortMode.None))
                        {
                            // Without a local player the search breaks at once, leaving target
                            // null, which is reported as no Eikthyr nearby.
                            if (me == null) break;
                            float dd = Vector3.Distance(s.transform.position, me.transform.position);
                            if (dd >= best) continue;
                            best = dd; target = s;
                        }
                        if (target == null)
                        { args.Context?.AddString("Vorehalla: no Eikthyr nearby"); return; }
                        target.Show();
                    }
                    // The reply always prints the current values, whether or not anything changed.
                    args.Context?.AddString(
                        $"Vorehalla: haunches {EikthyrSit.PelvisDrop:0.#}° and down " +
                        $"{EikthyrSit.Sink:0.##} m with clearance {EikthyrSit.Clearance:0.##} m, " +
                        $"sit {EikthyrSit.Crouch:0.##} + {EikthyrSit.Hold:0.##} + {EikthyrSit.Rise:0.##} s, " +
                        $"behind past {EikthyrSit.RearAngle:0.#}° and within {EikthyrSit.Range:0.#} m");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_eikthyr_swing",
                "Vorehalla: Eikthyr's antler swing (attack1 rewritten: the head rears up and drops down). show — show it on the nearest one, off/on — return the game's clip or take it over again. Pairs: lift N — how far it rears, strike N — how far it drops, wind N — how long it takes to rear up, slam N — how long the strike takes, back N — how long the recovery takes, spine N, neck N, head N — how the motion is split across bones",
                args =>
                {
                    bool show = false;
                    int i = 1;
                    // Same walk as the sit command, plus "off" and "on", which switch Enabled
                    // between the game's clip and this one without using up a value.
                    while (i < args.Length)
                    {
                        string key = args[i].ToLowerInvariant();
                        if (key == "show") { show = true; i++; continue; }
                        if (key == "off") { EikthyrSwing.Enabled = false; i++; continue; }
                        if (key == "on")  { EikthyrSwing.Enabled = true;  i++; continue; }
                        if (!Number(args, i + 1, out var n)) { i++; continue; }
                        switch (key)
                        {
                            case "lift":   EikthyrSwing.Lift        = n; break;
                            case "strike": EikthyrSwing.Strike      = n; break;
                            case "wind":   EikthyrSwing.Wind        = n; break;
                            case "slam":   EikthyrSwing.Slam        = n; break;
                            case "back":   EikthyrSwing.Recover     = n; break;
                            case "spine":  EikthyrSwing.SpineShare  = n; break;
                            case "neck":   EikthyrSwing.NeckShare   = n; break;
                            case "head":   EikthyrSwing.HeadShare   = n; break;
                            default: i++; continue;
                        }
                        i += 2;
                    }
                    if (show)
                    {
                        var me = Player.m_localPlayer;
                        EikthyrSwing target = null; float best = float.MaxValue;
                        foreach (var s in UnityEngine.Object.FindObjectsByType<EikthyrSwing>(
                            FindObjectsSortMode.None))
                        {
                            if (me == null) break;
                            float dd = Vector3.Distance(s.transform.position, me.transform.position);
                            if (dd >= best) continue;
                            best = dd; target = s;
                        }
                        if (target == null) { args.Context?.AddString("Vorehalla: no Eikthyr nearby"); return; }
                        target.Show();
                    }
                    args.Context?.AddString(
                        "Vorehalla: swing " + (EikthyrSwing.Enabled ? "ours" : "the game's") +
                        $" — up {EikthyrSwing.Lift:0.#}°, down {EikthyrSwing.Strike:0.#}°, " +
                        $"rear-up {EikthyrSwing.Wind:0.##} + strike {EikthyrSwing.Slam:0.##} + " +
                        $"recovery {EikthyrSwing.Recover:0.##} s, " +
                        $"shares spine {EikthyrSwing.SpineShare:0.##} / " +
                        $"neck {EikthyrSwing.NeckShare:0.##} / head {EikthyrSwing.HeadShare:0.##}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_eikthyr_stop",
                "Vorehalla: freeze nearby Eikthyrs. Argument go returns their movement",
                args =>
                {
                    // As with the other stop commands, only "go" as the first word frees them; any
                    // other word freezes.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<EikthyrStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Eikthyr nearby" : $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_eikthyr_belly",
                BellyHelp("Eikthyr"),
                args => BellyCommand<EikthyrStomach, EikthyrBelly>(args, EikthyrBelly.Setup, "Eikthyrs"));

            new Terminal.ConsoleCommand(
                "vorehalla_eikthyr_bones",
                BonesHelp("Eikthyr"),
                args => BonesCommand<EikthyrStomach, EikthyrBelly>(args, "Eikthyrs"));

            new Terminal.ConsoleCommand(
                "vorehalla_wolf",
                "Vorehalla: spawn a Wolf in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // The Wolf prefab goes through the same PredatorProbe.Spawn path, with note
                    // carrying the reason for a null result.
                    var go = PredatorProbe.Spawn("Wolf", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Wolf " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_wolf_stop",
                "Vorehalla: freeze all nearby Wolves. Argument go returns their movement",
                args =>
                {
                    // Counts and switches creatures by WolfStomach; a plain wolf without that
                    // component is not counted here.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<WolfStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Wolves nearby" : $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_wolf_belly",
                BellyHelp("Wolf"),
                args => BellyCommand<WolfStomach, WolfBelly>(args, WolfBelly.Setup, "Wolves"));

            new Terminal.ConsoleCommand(
                "vorehalla_wolf_bones",
                BonesHelp("Wolf"),
                args => BonesCommand<WolfStomach, WolfBelly>(args, "Wolves"));

            new Terminal.ConsoleCommand(
                "vorehalla_deer",
                "Vorehalla: spawn a predator Deer in front of you; still — frozen, hold — frozen mid-stance, to inspect the hoof stomp",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    // "hold" also sets still, so a creature held mid-stance is always spawned
                    // frozen as well.
                    bool still = false, hold = false;
                    for (int i = 1; i < args.Length; i++)
                    {
                        string key = args[i].ToLowerInvariant();
                        if (key == "still") still = true;
                        else if (key == "hold") { hold = true; still = true; }
                    }
                    var go = PredatorProbe.Spawn("VoreDeer", me, still, out var note);
                    if (go == null) { args.Context?.AddString("Vorehalla: failed — " + note); return; }
                    // Before the animation system takes hold of it: posing it
                    // afterwards, the next Update puts it right back.
                    if (hold) go.GetComponent<DeerCharge>()?.Hold();
                    args.Context?.AddString("Vorehalla: Deer " + (hold ? "frozen mid-stance" :
                        still ? "frozen" : "spawned"));
                });

            new Terminal.ConsoleCommand(
                "vorehalla_deer_attack",
                ChargeHelp("Deer"),
                args =>
                {
                    // Pairs from index 1; each pair whose value parses goes to ReadCharge with
                    // DeerCharge.Setup, so the accepted key names are whatever ReadCharge knows.
                    // The moose command reads its pairs the same way.
                    for (int i = 1; i + 1 < args.Length; i += 2)
                        if (Number(args, i + 1, out var v)) ReadCharge(args[i], v, DeerCharge.Setup);
                    args.Context?.AddString(TellCharge("Deer", DeerCharge.Setup));
                });

            new Terminal.ConsoleCommand(
                "vorehalla_deer_spawns",
                "Vorehalla: how often a predator turns up in a deer herd. Argument 0..1 changes the odds for one deer",
                args =>
                {
                    // The new per-deer odds are clamped to 0..1 and stored before the Enabled
                    // check, so they are kept even while substitution is off. Example: 1.5 becomes
                    // 1.
                    if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var v))
                        DeerSpawns.MemberChance = Mathf.Clamp01(v);

                    // A herd is two rolls and the later deer sees the first one, so the
                    // share of herds that carry a predator is not the per-deer figure.
                    if (!DeerSpawns.Enabled)
                    { args.Context?.AddString("Vorehalla: deer substitution is disabled in the settings"); return; }

                    int seen = DeerSpawns.Seen;
                    float c = Mathf.Clamp01(DeerSpawns.MemberChance);
                    args.Context?.AddString(
                        $"Vorehalla: odds {c:P0} per deer, " +
                        $"from the {DeerSpawns.Forced}th one on, no roll needed. " +
                        "The predator has no spawn entry of its own — it appears instead of one of the peaceful ones, at most one per herd");
                    // The two-deer figure is the chance that at least one of two rolls hits, 1 -
                    // (1 - c)². With c = 0.3: 1 - 0.7 × 0.7 = 0.51, printed as 51%. The figure for
                    // three or more is printed as a flat 100%, and P0 formats each as a whole
                    // percent.
                    args.Context?.AddString(
                        $"  a herd of one — {c:P0}, " +
                        $"of two — {1f - (1f - c) * (1f - c):P0}, " +
                        $"of three or more — {1f:P0}");
                    // An empty Was gives the untouched line; otherwise each key of Was is
                    // described on its own line below.
                    args.Context?.AddString(DeerSpawns.Was.Count == 0
                        ? $"  deer herd untouched (wants {DeerSpawns.HerdSize})"
                        : $"  deer herd stretched to {DeerSpawns.HerdSize} — the bigger the herd, " +
                          "the more likely a predator is in it");
                    foreach (var entry in DeerSpawns.Was.Keys) args.Context?.AddString("  " + DeerSpawns.Describe(entry));
                    // seen = 0 gets its own line, which also keeps the share from dividing by
                    // zero. Example: 20 herds with 3 carrying a predator prints 15%.
                    args.Context?.AddString(seen == 0
                        ? "  no herds spawned yet — go walk the plains"
                        : $"  herds this session {seen}, with a predator {DeerSpawns.Herds} " +
                          $"({(float)DeerSpawns.Herds / seen:P0})");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_deer_stop",
                "Vorehalla: freeze all nearby predator Deer. Argument go returns " +
                "their movement",
                args =>
                {
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    // The charge switch on DeerCharge.Setup is set together with the freeze, so it
                    // is off while frozen and on again with "go".
                    DeerCharge.Setup.Enabled = go;
                    int n = PredatorProbe.Stop<DeerStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no predator Deer nearby" :
                        $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_deer_belly",
                BellyHelp("Deer"),
                args => BellyCommand<DeerStomach, DeerBelly>(args, DeerBelly.Setup, "Deer"));

            new Terminal.ConsoleCommand(
                "vorehalla_deer_bones",
                BonesHelp("Deer"),
                args => BonesCommand<DeerStomach, DeerBelly>(args, "Deer"));

            new Terminal.ConsoleCommand(
                "vorehalla_unbjorn",
                "Vorehalla: spawn a Vile in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // The reply calls it Vile, while the prefab passed to Spawn is Unbjorn.
                    var go = PredatorProbe.Spawn("Unbjorn", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Vile " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_unbjorn_stop",
                "Vorehalla: freeze all nearby Vile. Argument go returns their movement",
                args =>
                {
                    // Switches creatures found by UnbjornStomach, the same type the Vile belly
                    // command below uses.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<UnbjornStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Vile nearby" :
                        $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_unbjorn_belly",
                BellyHelp("Vile"),
                args => BellyCommand<UnbjornStomach, UnbjornBelly>(args, UnbjornBelly.Setup, "Vile"));

            new Terminal.ConsoleCommand(
                "vorehalla_unbjorn_bones",
                BonesHelp("Vile"),
                args => BonesCommand<UnbjornStomach, UnbjornBelly>(args, "Vile"));

            new Terminal.ConsoleCommand(
                "vorehalla_blob",
                "Vorehalla: spawn a Blob in front of you; still — frozen. Argument elite or tar spawns an Oozer or a Growth instead",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    // The last of "elite" and "tar" on the line picks the prefab; "still" may sit
                    // anywhere, and other words are ignored.
                    string prefab = "Blob"; bool still = false;
                    for (int i = 1; i < args.Length; i++)
                    {
                        string key = args[i].ToLowerInvariant();
                        if (key == "still") still = true;
                        else if (key == "elite") prefab = "BlobElite";
                        else if (key == "tar") prefab = "BlobTar";
                    }
                    var go = PredatorProbe.Spawn(prefab, me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: " + prefab + " " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_blob_stop",
                "Vorehalla: freeze nearby Blobs — all three kinds. Argument go returns their movement",
                args =>
                {
                    // One stomach type, BlobStomach, is searched, and the reply counts everything
                    // found with it.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<BlobStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Blobs nearby" :
                        $"Vorehalla: {n} — {(go ? "jumping and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_colors",
                "Vorehalla: what color a creature is — material tints and the average texture color, as numbers the way the command takes them. Argument — prefab name (Blob, BlobElite, BlobTar); without it the nearest predator is used",
                args =>
                {
                    GameObject go = null;
                    string prefab = args.Length > 1 ? args[1] : null;
                    // With a name, the prefab template from ZNetScene is described rather than a
                    // live creature, so nothing needs to be spawned, and a missing ZNetScene
                    // reports like an unknown name.
                    if (prefab != null)
                    {
                        go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                        if (go == null)
                        { args.Context?.AddString("Vorehalla: no prefab '" + prefab + "' in the scene"); return; }
                    }
                    else
                    {
                        // Without a name, the nearest PredatorStomach's object is described, and
                        // its object name labels the log lines.
                        var target = Nearest<PredatorStomach>();
                        if (target == null)
                        { args.Context?.AddString("Vorehalla: no predator nearby"); return; }
                        go = target.gameObject;
                        prefab = go.name;
                    }
                    foreach (var line in ColorProbe.Describe(go))
                    {
                        args.Context?.AddString(line);
                        VorehallaPlugin.Log.LogInfo("[colors: " + prefab + "] " + line);
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_blob_jump",
                "Vorehalla: Blob pounce — the jump homes in on prey, touch swallows. off/on — return blind jumps or home in again. Pairs: range N — beyond this it won't aim, gap N — no more than once every this many seconds, speed N — cap on horizontal speed, lead N — how far ahead it leads the prey's path, in seconds, touch N — clearance to bodies, grace N — how long a pounce still counts after landing, rest N — how long it stays quiet after touching",
                args =>
                {
                    // on/off switch homing. A key followed by a number: a known one sets its field
                    // and the extra i++ skips the number; an unknown one continues without
                    // skipping, so the number is then looked at as a key and ignored. Example:
                    // "range 8 gap 2" sets Range = 8 and MinGap = 2.
                    for (int i = 1; i < args.Length; i++)
                    {
                        string key = args[i].ToLowerInvariant();
                        if (key == "off") { BlobPounce.Enabled = false; continue; }
                        if (key == "on")  { BlobPounce.Enabled = true;  continue; }
                        if (!Number(args, i + 1, out var n)) continue;
                        switch (key)
                        {
                            case "range": BlobPounce.Range    = n; break;
                            case "speed": BlobPounce.MaxSpeed = n; break;
                            case "lead":  BlobPounce.Lead     = n; break;
                            case "touch": BlobPounce.Touch    = n; break;
                            case "rest":  BlobPounce.Rest     = n; break;
                            case "grace": BlobPounce.Grace    = n; break;
                            case "gap":   BlobPounce.MinGap   = n; break;
                            default: continue;
                        }
                        i++;
                    }
                    args.Context?.AddString("Vorehalla: pounce " +
                        (BlobPounce.Enabled ? "homing" : "blind") +
                        $" — range {BlobPounce.Range:0.##}, no more than once every " +
                        $"{BlobPounce.MinGap:0.##} s, speed up to {BlobPounce.MaxSpeed:0.##}, " +
                        $"lead {BlobPounce.Lead:0.##} s, touch with clearance " +
                        $"{BlobPounce.Touch:0.##}, quiet for {BlobPounce.Rest:0.##} s");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_blob_swell",
                "Vorehalla: Blob growth from what it's eaten. Pairs: per N — how much bigger per unit of belly, max N — cap in multiples, speed N — how fast it catches up",
                args =>
                {
                    // Same walk as vorehalla_blob_jump without on/off: a known key with a number
                    // sets its field and skips the number. Example: "per 0.1 max 3" sets PerUnit =
                    // 0.1 and Max = 3.
                    for (int i = 1; i < args.Length; i++)
                    {
                        if (!Number(args, i + 1, out var n)) continue;
                        switch (args[i].ToLowerInvariant())
                        {
                            case "per":   BlobSwell.PerUnit = n; break;
                            case "max":   BlobSwell.Max     = n; break;
                            case "speed": BlobSwell.Speed   = n; break;
                            default: continue;
                        }
                        i++;
                    }
                    args.Context?.AddString(
                        $"Vorehalla: growth {BlobSwell.PerUnit:0.###} per unit of belly, " +
                        $"cap x{BlobSwell.Max:0.##}, catch-up {BlobSwell.Speed:0.##}/s");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_troll",
                "Vorehalla: spawn a Troll in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // Troll spawns from its own prefab name; the matching stop, grab, anim, belly
                    // and bones commands follow below.
                    var go = PredatorProbe.Spawn("Troll", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Troll " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_troll_stop",
                "Vorehalla: freeze nearby Trolls. Argument go returns their movement",
                args =>
                {
                    // Switches creatures found by TrollStomach; the Gammeltroll has its own
                    // stomach type and is not counted here.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<TrollStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Trolls nearby" : $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            // GrabCommand works like BellyCommand: the stomach and grab types pick the components,
            // Setup carries the tuning, and the name labels the reply. Troll and Gammeltroll each
            // have their own Setup.
            new Terminal.ConsoleCommand(
                "vorehalla_troll_grab",
                GrabHelp("Troll"),
                args => GrabCommand<TrollStomach, TrollGrab>(
                    args, TrollGrab.Setup, "Troll"));

            new Terminal.ConsoleCommand(
                "vorehalla_trollfrost_grab",
                GrabHelp("Gammeltroll"),
                args => GrabCommand<TrollFrostStomach, TrollFrostGrab>(
                    args, TrollFrostGrab.Setup, "Gammeltroll"));

            new Terminal.ConsoleCommand(
                "vorehalla_troll_anim",
                "Vorehalla: Troll animations — animator parameters, clips and what's playing right now; the list also goes to dump/anim_Troll.txt. play StateName — turn on a state on the nearest one (itself only, so you can inspect it), trigger Name — fire a trigger the way the game does, on all of them at once",
                args =>
                {
                    // Uses the nearest TrollStomach; Nearest is used the same way with other
                    // stomach types by the anim, bite and grab commands below.
                    var target = Nearest<TrollStomach>();
                    if (target == null) { args.Context?.AddString("Vorehalla: no Troll nearby"); return; }

                    var animator = target.GetComponentInChildren<Animator>();

                    // "play" hands the state name to the first Animator under the troll through
                    // CrossFade. The fade length is in normalized time, a tenth of the target
                    // state's length, and nothing here goes through ZSyncAnimation.
                    if (args.Length > 2 && args[1].ToLowerInvariant() == "play")
                    {
                        if (animator == null) { args.Context?.AddString("Vorehalla: no animator"); return; }
                        animator.CrossFade(args[2], 0.1f);
                        args.Context?.AddString($"Vorehalla: state '{args[2]}' turned on");
                    }
                    else if (args.Length > 2 && args[1].ToLowerInvariant() == "trigger")
                    {
                        // The game's own way, rather than a parameter we made up.
                        var anim = target.GetComponent<ZSyncAnimation>();
                        if (anim == null) { args.Context?.AddString("Vorehalla: no ZSyncAnimation"); return; }
                        anim.SetTrigger(args[2]);
                        args.Context?.AddString($"Vorehalla: fired trigger '{args[2]}'");
                    }
                    else
                    {
                        // With neither play nor trigger, Describe's lines go to the console and
                        // the log, then Write saves the file; a failed write is reported, and the
                        // lines already printed stay.
                        foreach (var line in AnimProbe.Describe(target.gameObject))
                        {
                            args.Context?.AddString(line);
                            VorehallaPlugin.Log.LogInfo("[animations: Troll] " + line);
                        }
                        try
                        {
                            args.Context?.AddString("Vorehalla: written to " +
                                AnimProbe.Write(target.gameObject, "Troll"));
                        }
                        catch (Exception ex)
                        {
                            args.Context?.AddString("Vorehalla: file failed to save — " + ex.Message);
                        }
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_troll_belly",
                BellyHelp("Troll"),
                args => BellyCommand<TrollStomach, TrollBelly>(args, TrollBelly.Setup, "Trolls"));

            new Terminal.ConsoleCommand(
                "vorehalla_troll_bones",
                BonesHelp("Troll"),
                args => BonesCommand<TrollStomach, TrollBelly>(args, "Trolls"));

            new Terminal.ConsoleCommand(
                "vorehalla_fenring",
                "Vorehalla: spawn a Fenring in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // Fenring spawns from its own prefab name; the bite, anim, belly, bones and
                    // spawn-rate commands for it follow further down.
                    var go = PredatorProbe.Spawn("Fenring", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Fenring " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_fenring_stop",
                "Vorehalla: freeze all nearby Fenrings. Argument go returns their movement",
                args =>
                {
                    // Switches creatures found by FenringStomach and reports how many.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<FenringStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Fenrings nearby" : $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_brute",
                "Vorehalla: spawn a Fuling Berserker in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // The Fuling Berserker spawns from the GoblinBrute prefab.
                    var go = PredatorProbe.Spawn("GoblinBrute", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Fuling Berserker " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            // Told apart through GoblinBrute_Hildir; the prefab has no other trace of her.
            new Terminal.ConsoleCommand(
                "vorehalla_tangr",
                "Vorehalla: spawn Thungr in front of you; still — frozen. This is the solo `GoblinBrute_Hildir`, not the pair with Zil",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // Spawns the GoblinBrute_Hildir prefab, a separate prefab from the plain
                    // GoblinBrute above.
                    var go = PredatorProbe.Spawn("GoblinBrute_Hildir", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Thungr " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_brute_stop",
                "Vorehalla: freeze all nearby Fuling Berserkers. Argument go returns their movement",
                args =>
                {
                    // Switches creatures found by BruteStomach and reports how many.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<BruteStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Fuling Berserkers nearby" : $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_brute_bite",
                "Vorehalla: which of the two attacks the Fuling Berserker swallows with — attack0 or attack1; a number 0..1 sets the share of swallows among close-range hits. Without an argument shows the current settings and what it's wielding",
                args =>
                {
                    // A number sets the swallow share, clamped to 0..1. Any other word must be
                    // attack0 or attack1 and picks the move; anything else stops with a hint
                    // before printing.
                    if (args.Length > 1)
                    {
                        if (Number(args, 1, out var chance))
                            BruteStomach.SwallowChance = Mathf.Clamp01(chance);
                        else
                        {
                            string word = args[1].ToLowerInvariant();
                            if (word != "attack0" && word != "attack1")
                            {
                                args.Context?.AddString("Vorehalla: expected 'attack0', 'attack1' or a share 0..1");
                                return;
                            }
                            BruteStomach.SwallowMove = word;
                        }
                    }

                    // The share is printed as a whole percent: 0.35 prints 35%.
                    args.Context?.AddString("Vorehalla: Fuling Berserker swallows with '" + BruteStomach.SwallowMove + "' " +
                        $"in {BruteStomach.SwallowChance * 100f:0}% of close-range hits, " +
                        "otherwise strikes with the other one");

                    // The animation is parametrized by the weapon — what it wields is what
                    // it attacks with.
                    var target = Nearest<BruteStomach>();
                    // Listing the weapons needs the nearest Fuling Berserker to be a Humanoid with
                    // an inventory; a null at any step ends as inv = null and the "can't show"
                    // line.
                    var inv = target != null ? target.GetComponent<Humanoid>()?.GetInventory() : null;
                    if (inv == null)
                        args.Context?.AddString("  no living Fuling Berserker nearby — can't show its weapon");
                    else foreach (var it in inv.GetAllItems())
                    {
                        // Items without an attack are skipped. The marker points at the item whose
                        // attack animation equals SwallowMove exactly, letter case included.
                        var attack = it?.m_shared?.m_attack;
                        if (attack == null) continue;
                        args.Context?.AddString(
                            $"  '{attack.m_attackAnimation}', roll {attack.m_attackRandomAnimations}" +
                            ", model " + (it.m_dropPrefab != null ? it.m_dropPrefab.name : "LOST") +
                            (it.m_equipped ? ", in hand" : "") +
                            (attack.m_attackAnimation == BruteStomach.SwallowMove ? "  <- swallow" : ""));
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_brute_belly",
                BellyHelp("Fuling Berserker"),
                args => BellyCommand<BruteStomach, BruteBelly>(args, BruteBelly.Setup, "Fuling Berserkers"));

            // This overload takes only the stomach type; no belly type is passed for the Fuling
            // Berserker.
            new Terminal.ConsoleCommand(
                "vorehalla_brute_bones",
                BonesHelp("Fuling Berserker"),
                args => BonesCommand<BruteStomach>(args, "Fuling Berserkers"));

            // Mirrors the game's own "h" flip and breaks it by the live forward.
            new Terminal.ConsoleCommand(
                "vorehalla_brute_mirror",
                "Vorehalla: Fuling Berserker swing mirror — the same strike, but from the other arm. Without arguments shows the current state. Words: on, off, clip <clip name>, move <attack0|attack1>, axis <x|y|z>, shift <on|off>, skip <comma-separated bone-name fragments, a dash clears it>",
                args =>
                {
                    // Keys are read with their value. "on" and "off" stand alone; every other key,
                    // unknown ones included, uses up the word after it, and a key at the end of
                    // the line with nothing after it ends the loop.
                    for (int i = 1; i < args.Length; i++)
                    {
                        string key = args[i].ToLowerInvariant();
                        // For on and off, word ends up as the key itself; for the rest, i now
                        // points at the value. Example: "clip X axis y" sets Clip = "X", then Axis
                        // from "y".
                        if (key != "on" && key != "off" && ++i >= args.Length) break;   // on and off stand alone
                        string word = args[i];
                        switch (key)
                        {
                            case "on":   BruteMirror.Enabled = true; break;
                            case "off":  BruteMirror.Enabled = false; break;
                            case "clip": BruteMirror.Clip = word; break;
                            case "move": BruteMirror.Move = word; break;
                            case "axis": if (Enum.TryParse(word, true, out MirrorRig.Side side)) MirrorRig.Axis = side; break;
                            case "shift": MirrorRig.Shift = word.ToLowerInvariant() == "on"; break;
                            // "-" clears Skip to an empty string; any other word replaces it
                            // whole.
                            case "skip": MirrorRig.Skip = word == "-" ? "" : word; break;
                        }
                    }
                    // Rebuild runs only when the line has at least two words, so "on" or "off"
                    // alone just switches while "axis y" rebuilds.
                    if (args.Length > 2) BruteMirror.Rebuild();

                    args.Context?.AddString(
                        "Vorehalla: mirror " + (BruteMirror.Enabled ? "on" : "off") +
                        ", clip '" + BruteMirror.Clip + "', move '" + BruteMirror.Move +
                        "', axis " + MirrorRig.Axis.ToString().ToLowerInvariant() +
                        ", shift " + (MirrorRig.Shift ? "on" : "off") +
                        ", skip [" + MirrorRig.Skip + "]");

                    // Last is printed only when set; its fields are shown as they were stored.
                    if (BruteMirror.Last != null)
                        args.Context?.AddString(
                            $"  last applied: strike '{BruteMirror.Last.Strike}', " +
                            $"forward {BruteMirror.Last.Forward:0.##} m, " +
                            $"lift {BruteMirror.Last.Lift:0.##} m, " +
                            $"weapon '{BruteMirror.Last.Weapon}'");

                    var target = Nearest<BruteStomach>();
                    var inv = target != null ? target.GetComponent<Humanoid>()?.GetInventory() : null;
                    if (inv != null) foreach (var it in inv.GetAllItems())
                    {
                        var attack = it?.m_shared?.m_attack;
                        if (attack == null) continue;
                        args.Context?.AddString(
                            $"  '{attack.m_attackAnimation}'" +
                            (it.m_equipped ? "  <- in hand" : ""));
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_brute_grab",
                "Vorehalla: Fuling Berserker grab — the strike freezes, prey rides in its hand to the mouth. on/off; side l|r; now — do it right now, on the nearest one; numbers in pairs — pause (how many seconds it freezes for), from, peak, hold, back (hand keyframes as shares of the pause), gulp (at what share the prey goes inside), x, y, z (where to move the hand from the mouth, in arm lengths), ex, ey, ez (where the elbow goes), up, along (seating in the fist), steady 0|1",
                args =>
                {
                    // One-word forms: on/off set Enabled, and "now" makes the nearest Fuling
                    // Berserker's BruteGrab catch the local player at once. With a single word the
                    // pair loop below does not run.
                    if (args.Length == 2)
                    {
                        string word = args[1].ToLowerInvariant();
                        if (word == "on" || word == "off")
                            BruteGrab.Enabled = word == "on";
                        if (word == "now")
                        {
                            var grab = Nearest<BruteStomach>()?.GetComponent<BruteGrab>();
                            var who = Player.m_localPlayer;
                            // The success line needs a grab component, a local player and Catch
                            // returning true; any failure gives the single "nobody to grab you"
                            // line.
                            args.Context?.AddString(grab != null && who != null && grab.Catch(who)
                                ? "Vorehalla: the Fuling Berserker took you in its hand"
                                : "Vorehalla: nobody to grab you — no living Fuling Berserker nearby");
                        }
                    }
                    // Pairs from index 1. "side" takes any word, lowercased, and rebuilds at once;
                    // every other key needs a number.
                    for (int i = 1; i + 1 < args.Length; i += 2)
                    {
                        string key = args[i].ToLowerInvariant();
                        if (key == "side")
                        {
                            BruteGrab.Side = args[i + 1].ToLowerInvariant();
                            BruteGrab.Rebuild();
                            continue;
                        }
                        if (!Number(args, i + 1, out var n)) continue;
                        // Mouth and Elbow are read before the switch so that one axis can be
                        // replaced and the other two kept: with Mouth (0.1, 0.2, 0.3), "y 0.5"
                        // gives (0.1, 0.5, 0.3).
                        var m = BruteGrab.Mouth;
                        var e = BruteGrab.Elbow;
                        switch (key)
                        {
                            case "pause":  BruteGrab.Pause  = n; break;
                            case "gulp":   BruteGrab.Gulp   = n; break;
                            case "from":   BruteGrab.From   = n; break;
                            case "peak":   BruteGrab.Peak   = n; break;
                            case "hold":   BruteGrab.Hold   = n; break;
                            case "back":   BruteGrab.Back   = n; break;
                            case "x":      BruteGrab.Mouth = new Vector3(n, m.y, m.z); break;
                            case "y":      BruteGrab.Mouth = new Vector3(m.x, n, m.z); break;
                            case "z":      BruteGrab.Mouth = new Vector3(m.x, m.y, n); break;
                            case "ex":     BruteGrab.Elbow = new Vector3(n, e.y, e.z); break;
                            case "ey":     BruteGrab.Elbow = new Vector3(e.x, n, e.z); break;
                            case "ez":     BruteGrab.Elbow = new Vector3(e.x, e.y, n); break;
                            case "up":     BruteGrab.CarryUp    = n; break;
                            case "along":  BruteGrab.CarryAlong = n; break;
                            // steady is true only for a number above 0.5, so "steady 1" holds the
                            // direction and "steady 0" lets it rotate.
                            case "steady": BruteGrab.Steady = n > 0.5f; break;
                        }
                        // No rebuild: the curves are sampled per swing, along with the
                        // mouth's position.
                    }
                    args.Context?.AddString(
                        "Vorehalla: grab " + (BruteGrab.Enabled ? "on" : "off") + ", " +
                        $"hand {BruteGrab.Side}, freezes for {BruteGrab.Pause:0.##} s, " +
                        $"swallow at {BruteGrab.Gulp:0.##}");
                    args.Context?.AddString(
                        $"  hand {BruteGrab.From:0.##}/{BruteGrab.Peak:0.##}/" +
                        $"{BruteGrab.Hold:0.##}/{BruteGrab.Back:0.##}, " +
                        $"mouth {BruteGrab.Mouth.x:0.##} {BruteGrab.Mouth.y:0.##} " +
                        $"{BruteGrab.Mouth.z:0.##}, elbow {BruteGrab.Elbow.x:0.##} " +
                        $"{BruteGrab.Elbow.y:0.##} {BruteGrab.Elbow.z:0.##}");
                    args.Context?.AddString(
                        $"  fist: along {BruteGrab.CarryAlong:0.##}, up {BruteGrab.CarryUp:0.##}, " +
                        "direction " + (BruteGrab.Steady ? "held" : "rotating"));
                    var target = Nearest<BruteStomach>()?.GetComponent<BruteGrab>();
                    args.Context?.AddString(target != null
                        ? "  bones: " + target.Bones
                        : "  no living Fuling Berserker nearby — can't show its bones");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_fallen",
                "Vorehalla: spawn a Fallen Valkyrie in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // Fallen Valkyrie spawns from the FallenValkyrie prefab, with the usual
                    // "still" as the first word.
                    var go = PredatorProbe.Spawn("FallenValkyrie", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Fallen Valkyrie " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_fallen_stop",
                "Vorehalla: freeze all nearby Fallen Valkyries. Argument go returns their movement",
                args =>
                {
                    // Switches creatures found by FallenValkyrieStomach and reports how many.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<FallenValkyrieStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Fallen Valkyries nearby" : $"Vorehalla: {n} — {(go ? "flying and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_fallen_belly",
                BellyHelp("Fallen Valkyrie"),
                args => BellyCommand<FallenValkyrieStomach, FallenValkyrieBelly>(args, FallenValkyrieBelly.Setup, "Fallen Valkyries"));

            new Terminal.ConsoleCommand(
                "vorehalla_fallen_bones",
                BonesHelp("Fallen Valkyrie"),
                args => BonesCommand<FallenValkyrieStomach>(args, "Fallen Valkyries"));

            new Terminal.ConsoleCommand(
                "vorehalla_bone",
                "Vorehalla: inflate one bone on a living creature — to see what's attached to it. Arguments: prefab, bone name, multiplier (1 restores it). Everything further up the chain grows too: the probe sets scale raw. The belly keeps its children in place on its own — that's what to watch",
                args =>
                {
                    // The prefab name is required; NearestOf gives the nearest living one with
                    // that name, or null.
                    if (args.Length < 2)
                    {
                        args.Context?.AddString("Vorehalla: need a prefab, e.g. FallenValkyrie");
                        return;
                    }
                    var target = NearestOf(args[1]);
                    if (target == null)
                    {
                        args.Context?.AddString("Vorehalla: no living '" + args[1] + "' nearby");
                        return;
                    }

                    // Every transform under the creature, inactive ones included, counts as a bone
                    // here.
                    var bones = target.GetComponentsInChildren<Transform>(true);
                    // With only the prefab, lists the transforms whose x scale differs from 1 by
                    // more than 0.01; the other axes are not checked.
                    if (args.Length < 3)
                    {
                        var have = new List<string>();
                        foreach (var t in bones)
                            if (Mathf.Abs(t.localScale.x - 1f) > 0.01f) have.Add(t.name);
                        args.Context?.AddString($"Vorehalla: bones {bones.Length}; " +
                            (have.Count > 0 ? "inflated: " + string.Join(", ", have.ToArray())
                                            : "all in place"));
                        return;
                    }

                    float m = 1f;
                    if (args.Length > 3) Number(args, 3, out m);
                    int touched = 0;
                    // Every transform whose name equals the given one, ignoring case, gets a
                    // uniform scale. The 0.01 floor keeps a zero or negative multiplier from
                    // collapsing or flipping it: 0 and -2 both become 0.01, and 1 sets the bone
                    // back to unit scale.
                    foreach (var t in bones)
                    {
                        if (!t.name.Equals(args[2], StringComparison.OrdinalIgnoreCase))
                            continue;
                        t.localScale = Vector3.one * Mathf.Max(0.01f, m);
                        // touched counts every match, so a name shared by several transforms
                        // scales and reports them all.
                        touched++;
                    }
                    args.Context?.AddString(touched == 0
                        ? "Vorehalla: it has no bone '" + args[2] + "'"
                        : $"Vorehalla: '{args[2]}' x{m:0.##} — bones touched {touched}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_queen",
                "Vorehalla: spawn The Queen in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // The Queen spawns from the SeekerQueen prefab.
                    var go = PredatorProbe.Spawn("SeekerQueen", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Queen " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_queen_bones",
                BonesHelp("Queen"),
                args => BonesCommand(args, "SeekerQueen", "Queen"));

            new Terminal.ConsoleCommand(
                "vorehalla_queen_bite",
                "Vorehalla: the Queen's bite share among close-range hits, 0..1. Without a number shows the current one and what she's wielding",
                args =>
                {
                    // A number sets the bite share, clamped to 0..1; a word that does not parse
                    // changes nothing.
                    if (args.Length > 1 && Number(args, 1, out var chance))
                        SeekerQueenStomach.SwallowChance = Mathf.Clamp01(chance);

                    args.Context?.AddString("Vorehalla: the Queen swallows with a bite in " +
                        $"{SeekerQueenStomach.SwallowChance * 100f:0}% of close-range hits");
                    var target = Nearest<SeekerQueenStomach>();
                    var inv = target != null ? target.GetComponent<Humanoid>()?.GetInventory() : null;
                    if (inv == null)
                        args.Context?.AddString("  no living Queen nearby — can't show her weapon");
                    else foreach (var it in inv.GetAllItems())
                    {
                        var attack = it?.m_shared?.m_attack;
                        if (attack == null) continue;
                        // The swallow marker compares against the literal "attack_bite", while the
                        // Fuling Berserker and Moder commands compare against a setting.
                        args.Context?.AddString(
                            $"  '{attack.m_attackAnimation}'" +
                            (it.m_shared.m_aiPrioritized ? ", preferred" : "") +
                            (attack.m_attackAnimation == "attack_bite" ? "  <- swallow" : ""));
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_moder",
                "Vorehalla: spawn Moder in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // Moder spawns from the Dragon prefab; its bones command below also finds it
                    // by that name.
                    var go = PredatorProbe.Spawn("Dragon", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Moder " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_moder_bones",
                BonesHelp("Moder"),
                args => BonesCommand(args, "Dragon", "Moders"));

            new Terminal.ConsoleCommand(
                "vorehalla_moder_bite",
                "Vorehalla: Moder's bite — a number 0..1 sets its share among close-range hits, a word sets the animation name by hand. Without arguments shows the current settings",
                args =>
                {
                    if (args.Length > 1)
                    {
                        // A number sets BiteChance, clamped to 0..1; any other word becomes the
                        // bite animation name exactly as typed, letter case kept.
                        if (Number(args, 1, out var chance)) ModerStomach.BiteChance = Mathf.Clamp01(chance);
                        else ModerStomach.Bite = args[1];
                    }
                    // An empty Bite means no swallow animation is set, and the reply says so
                    // instead of printing a share.
                    args.Context?.AddString(string.IsNullOrEmpty(ModerStomach.Bite)
                        ? "Vorehalla: Moder's bite isn't recognized — nothing to swallow with"
                        : $"Vorehalla: Moder swallows with '{ModerStomach.Bite}' " +
                          $"in {ModerStomach.BiteChance * 100f:0}% of close-range hits");

                    var target = Nearest<ModerStomach>();
                    var inv = target != null ? target.GetComponent<Humanoid>()?.GetInventory() : null;
                    if (inv == null)
                        args.Context?.AddString("  no living Moder nearby — can't show her weapon");
                    else foreach (var it in inv.GetAllItems())
                    {
                        var attack = it?.m_shared?.m_attack;
                        if (attack == null) continue;
                        args.Context?.AddString(
                            $"  {it.m_dropPrefab?.name ?? "?"}: '{attack.m_attackAnimation}'" +
                            (attack.m_attackAnimation == ModerStomach.Bite ? "  <- swallow" : ""));
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_bonemass",
                "Vorehalla: spawn Bonemass in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // Bonemass spawns from the prefab of the same name.
                    var go = PredatorProbe.Spawn("Bonemass", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Bonemass " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_bonemass_spit",
                "Vorehalla: Bonemass's spit — which second of the clip to start at (from) and how long until it hits (hit). on/off — whether to alter the animation at all. Without arguments shows the numbers",
                args =>
                {
                    // A single on/off word switches whether the clip is altered; with more words
                    // only the pairs below are read.
                    if (args.Length == 2)
                    {
                        string word = args[1].ToLowerInvariant();
                        if (word == "on" || word == "off")
                            BonemassSpit.Enabled = word == "on";
                    }
                    // Pairs: from, hit and fade each take a number that parses; other keys and
                    // unparsed values are skipped two words at a time.
                    for (int i = 1; i + 1 < args.Length; i += 2)
                    {
                        if (!Number(args, i + 1, out var n)) continue;
                        switch (args[i].ToLowerInvariant())
                        {
                            case "from": BonemassSpit.From = n; break;
                            case "hit":  BonemassSpit.Hit  = n; break;
                            case "fade": BonemassSpit.Fade = n; break;
                        }
                    }
                    args.Context?.AddString("Vorehalla: spit " + (BonemassSpit.Enabled ? "altered" : "as-is") + ", " +
                        $"starts at {BonemassSpit.From:0.##} s, hits after " +
                        $"{BonemassSpit.Hit:0.##} s, transition {BonemassSpit.Fade:0.##} s");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_bonemass_bones",
                BonesHelp("Bonemass"),
                args => BonesCommand(args, "Bonemass", "Bonemass"));

            new Terminal.ConsoleCommand(
                "vorehalla_reset",
                "Vorehalla: reset this player's vore progression — counters, levels and the set digestion speed",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    var stomach = me.GetComponent<VoreStomach>();
                    if (stomach == null) { args.Context?.AddString("Vorehalla: player has no stomach"); return; }
                    // ForgetSkill clears the progression, and the reply reads VoreSkill's Room,
                    // Prey and Pace as they stand after it.
                    stomach.ForgetSkill();
                    args.Context?.AddString(
                        $"Vorehalla: progression reset — capacity {VoreSkill.Room:0.##}, " +
                        $"prey up to {VoreSkill.Prey:0.##}, pace {VoreSkill.Pace:0.##}");
                });

            // Copies only, never the person: what's eaten, where and how it's being
            // digested.
            new Terminal.ConsoleCommand(
                "vorehalla_gut",
                "Vorehalla: look inside your own stomach — where copies of the swallowed stand. out — go back outside, off/on — whether to spawn copies at all",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    var my = me.GetComponent<VoreGut>();
                    // Words first, because using one of them by accident spawns
                    // copies of whoever happens to be eaten and looks like a bug.
                    string what = args.Length > 1 ? args[1].ToLowerInvariant() : string.Empty;
                    // "off" also calls Empty on this player's VoreGut, so copies already standing
                    // are removed; "on" only allows new ones.
                    if (what == "off" || what == "on")
                    {
                        VoreGut.Enabled = what == "on";
                        if (!VoreGut.Enabled && my != null) my.Empty();
                        args.Context?.AddString("Vorehalla: copies in the stomach " +
                            (VoreGut.Enabled ? "are spawned" : "disabled"));
                    }
                    else if (what == "out")
                        args.Context?.AddString(VoreStomachRoom.Leave(me, out var note)
                            ? "Vorehalla: heading out" : "Vorehalla: " + note);
                    else if (my == null)
                        args.Context?.AddString("Vorehalla: player has no stomach");
                    else
                    {
                        // Idempotent, so this also repairs a copy whose keeper came and
                        // went between two locations.
                        PredatorStomach.Arrived(me, my.Mine, 0);
                        args.Context?.AddString($"Vorehalla: copies inside {my.Count}; to leave — vorehalla_gut out");
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_skill",
                "Vorehalla: predator progression — what's unlocked and how far to the next level. swallows N and digested N set the counters, gain N changes the gain rate, curve N — the ladder's steepness (0.5 ours, 1.5 the game's, 0 flat), table prints the whole ladder",
                args =>
                {
                    // Pairs; every recognised key ends by calling Set with both counters, so the
                    // figures printed below already reflect the change.
                    for (int i = 1; i + 1 < args.Length; i += 2)
                    {
                        if (!Number(args, i + 1, out var n)) continue;
                        switch (args[i].ToLowerInvariant())
                        {
                            // Set takes both counters; each of these keys replaces one and passes
                            // the other back unchanged.
                            case "swallows": VoreSkill.Set(n, VoreSkill.Digested); break;
                            case "digested": VoreSkill.Set(VoreSkill.Swallows, n); break;
                            case "curve":
                                // Applied right away, so the numbers shown after it
                                // are the new ones rather than last command's.
                                VoreSkill.Curve = Mathf.Max(0f, n);
                                VoreSkill.Set(VoreSkill.Swallows, VoreSkill.Digested);
                                break;
                            // GutsSlower has a floor of 0.01, so a zero or negative input cannot
                            // reach it.
                            case "slower":
                                VoreSkill.GutsSlower = Mathf.Max(0.01f, n);
                                VoreSkill.Set(VoreSkill.Swallows, VoreSkill.Digested);
                                break;
                            case "gain":
                                // Gain has a floor of 0.0001, for the same reason as the floor
                                // above.
                                VoreSkill.Gain = Mathf.Max(0.0001f, n);
                                VoreSkill.Set(VoreSkill.Swallows, VoreSkill.Digested);
                                break;
                        }
                    }

                    // "table" must be the first word. Pairs after it are still applied by the loop
                    // above, which reads "table" as an unknown key: "table 2 curve 1" sets Curve =
                    // 1 and then prints.
                    if (args.Length > 1 && args[1].ToLowerInvariant() == "table")
                    {
                        args.Context?.AddString("level | swallows | prey | capacity | digested | pace");
                        foreach (var lvl in new[] { 1, 2, 3, 5, 10, 15, 20, 30, 40, 50, 60, 70, 80, 90, 100 })
                        {
                            // Room, prey and pace are straight Lerps from start to cap by
                            // level/100, independent of the current counters: level 50 lands
                            // halfway, so a range of 2 to 10 gives 6.
                            float room = Mathf.Lerp(VoreSkill.RoomStart, VoreSkill.RoomCap, lvl / 100f);
                            float fed  = Mathf.Lerp(VoreSkill.PreyStart, VoreSkill.PreyCap, lvl / 100f);
                            float pace = Mathf.Lerp(VoreSkill.PaceStart, VoreSkill.PaceCap, lvl / 100f);
                            // The ,N parts right-align each column to that width, so the rows line
                            // up under the header.
                            args.Context?.AddString($"  {lvl,3} | {VoreSkill.GulletDeeds(lvl),7:0} | {fed,6:0.#} | " +
                                $"{room,7:0.#} | {VoreSkill.GutsDeeds(lvl),12:0} | {pace,8:0.##}");
                        }
                        return;
                    }
                    args.Context?.AddString(
                        $"Vorehalla: gullet {VoreSkill.Gullet} — swallowed " +
                        $"{VoreSkill.Swallows:0}, to next " +
                        $"{VoreSkill.GulletLeft():0}");
                    args.Context?.AddString(
                        $"  prey up to {VoreSkill.Prey:0.##} of {VoreSkill.PreyCap:0.##}, " +
                        $"capacity {VoreSkill.Room:0.##} of {VoreSkill.RoomCap:0.##}");
                    args.Context?.AddString(
                        $"Vorehalla: digestion {VoreSkill.Guts} — digested " +
                        $"{VoreSkill.Digested:0}, to next " +
                        $"{VoreSkill.GutsLeft():0}");
                    args.Context?.AddString(
                        $"  pace cap {VoreSkill.Pace:0.##} of {VoreSkill.PaceCap:0.##} " +
                        $"per second; gain x{VoreSkill.Gain:0.##}, curve {VoreSkill.Curve:0.##}, " +
                        $"digestion slower by {VoreSkill.GutsSlower:0.##}x");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_borrowed",
                "Vorehalla: borrowed skills — what swallowed people grant right now. share N changes the share at full digestion pace, on and off turn the whole borrowing on and off",
                args =>
                {
                    // A word is not a share, even one that parses as one.
                    string word = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                    // Only the first word counts: on/off switch borrowing, and "share" takes the
                    // next number, floored at 0.
                    if (word == "on" || word == "off") { VoreBorrowedSkills.Enabled = word == "on"; }
                    else if (word == "share" && Number(args, 2, out var s)) VoreBorrowedSkills.Share = Mathf.Max(0f, s);

                    var me = Player.m_localPlayer;
                    var stomach = me != null ? me.GetComponent<VoreStomach>() : null;
                    if (stomach == null) { args.Context?.AddString("Vorehalla: player has no stomach"); return; }

                    args.Context?.AddString(
                        "Vorehalla: borrowing " + (VoreBorrowedSkills.Enabled ? "on" : "off") + ", " +
                        $"share at full pace {VoreBorrowedSkills.Share:0.##}");
                    // The borrowed part appears only above 0.0001, so a stomach with nothing lent
                    // shows just its own pace.
                    args.Context?.AddString(
                        $"  pace {stomach.Pace:0.##}" +
                        (stomach.Lent > 0.0001f ? $" + borrowed {stomach.Lent:0.##} = {stomach.PaceNow:0.##}" : "") +
                        $" of {VoreStomach.PaceMax:0.##} — " +
                        $"takes {VoreBorrowedSkills.Fraction:0.###} of another's level; " +
                        $"people inside {stomach.Guests}");

                    // Raw levels first, then what they amount to: the raw figure is the
                    // spread between players, the applied one is that times the fraction.
                    float f = VoreBorrowedSkills.Fraction;
                    int rows = 0;
                    foreach (var kv in VoreBorrowedSkills.Raw)
                    {
                        rows++;
                        // Each row shows the raw level and the whole bonus it yields, Floor(raw ×
                        // fraction). Example: raw 40 with a fraction of 0.25 gives +10; raw 37.5
                        // with 0.2 gives 7.5, printed as +7.
                        args.Context?.AddString($"  {kv.Key,-15} {kv.Value,6:0.#} -> +{Mathf.Floor(kv.Value * f),4:0}");
                    }
                    if (rows == 0)
                        args.Context?.AddString("  nobody to borrow from");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_attacks",
                "Vorehalla: what a creature attacks with — items, animations, ranges, cooldowns and damage. Argument: prefab name",
                args =>
                {
                    if (args.Length < 2)
                    { args.Context?.AddString("Vorehalla: need a prefab, e.g. SeekerQueen"); return; }
                    // Each line from Attacks goes to the console indented and to the log tagged
                    // with the prefab name.
                    foreach (var line in CreatureDumper.Attacks(args[1]))
                    {
                        args.Context?.AddString("  " + line);
                        VorehallaPlugin.Log.LogInfo("[attacks: " + args[1] + "] " + line);
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_attack",
                "Vorehalla: make a creature actually attack: prefab and animation name. The player is used as the target. Without an animation name, lists what it's currently wielding",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    if (args.Length < 2)
                    { args.Context?.AddString("Vorehalla: need a prefab, e.g. SeekerQueen"); return; }

                    // NearestOf may give any character; the as cast leaves null for one that is
                    // not a Humanoid, which is reported like one that is missing.
                    var humanoid = NearestOf(args[1]) as Humanoid;
                    if (humanoid == null)
                    {
                        args.Context?.AddString("Vorehalla: no living '" + args[1] + "' nearby — spawn it with the command vorehalla_creature " + args[1]);
                        return;
                    }

                    var inv = humanoid.GetInventory();
                    if (inv == null) { args.Context?.AddString("Vorehalla: it has no inventory — nothing to attack with"); return; }

                    // With only the prefab, the items with a non-empty attack animation are
                    // listed, marked when equipped.
                    if (args.Length < 3)
                    {
                        foreach (var it in inv.GetAllItems())
                        {
                            var attack = it?.m_shared?.m_attack;
                            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) continue;
                            args.Context?.AddString("  '" + attack.m_attackAnimation + "' — " +
                                (it.m_dropPrefab != null ? it.m_dropPrefab.name : "?") +
                                (it.m_equipped ? ", in hand" : ""));
                        }
                        return;
                    }

                    ItemDrop.ItemData chosen = null;
                    // The first item whose attack animation equals the typed name exactly, letter
                    // case included, is chosen.
                    foreach (var it in inv.GetAllItems())
                    {
                        var attack = it?.m_shared?.m_attack;
                        if (attack != null && attack.m_attackAnimation == args[2]) { chosen = it; break; }
                    }
                    if (chosen == null)
                    {
                        args.Context?.AddString("Vorehalla: no animation '" + args[2] + "' in its weapons");
                        return;
                    }

                    // The chosen item is equipped, its m_lastAttackTime zeroed, and StartAttack
                    // aims at the local player; a false result is reported as not fired.
                    humanoid.EquipItem(chosen, false);
                    chosen.m_lastAttackTime = 0f;
                    bool fired = humanoid.StartAttack(me, false);
                    args.Context?.AddString(fired
                        ? "Vorehalla: '" + args[2] + "' fired"
                        : "Vorehalla: '" + args[2] + "' didn't fire — it's already attacking, stunned, or can't move");
                });

            // Reads one creature, so there's no spawning — unlike the rest of these commands.
            new Terminal.ConsoleCommand(
                "vorehalla_parts",
                "Vorehalla: what a creature is built from — meshes, lights, particles and their colors. Also looks for anything pink. Argument — prefab name, defaults to the nearest creature",
                args =>
                {
                    GameObject go = null;
                    // A prefab name takes the nearest living one of it; without one, the nearest
                    // creature of any kind is used.
                    if (args.Length > 1)
                    {
                        var target = NearestOf(args[1]);
                        go = target != null ? target.gameObject : null;
                        if (go == null)
                        { args.Context?.AddString("Vorehalla: no living '" + args[1] + "' nearby"); return; }
                    }
                    else
                    {
                        var target = NearestAny();
                        go = target != null ? target.gameObject : null;
                        if (go == null)
                        { args.Context?.AddString("Vorehalla: nobody nearby"); return; }
                    }

                    // Run returns the lines to print and, through fileNote, where the full tree
                    // was written.
                    var lines = PartsProbe.Run(go, out var fileNote);
                    foreach (var line in lines)
                    {
                        args.Context?.AddString(line);
                        VorehallaPlugin.Log.LogInfo("[rig: " + go.name + "] " + line);
                    }
                    args.Context?.AddString("Vorehalla: full tree — " + fileNote);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_creature",
                "Vorehalla: spawn ANY creature in the game in front of you by prefab name; still — frozen. Needed when it hasn't been turned into a predator yet",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    if (args.Length < 2)
                    { args.Context?.AddString("Vorehalla: need a prefab name, e.g. GoblinBrute"); return; }

                    // "still" must come after the prefab name, as the second argument.
                    bool still = args.Length > 2 && args[2].ToLowerInvariant() == "still";
                    var go = PredatorProbe.Spawn(args[1], me, still, out var note);
                    args.Context?.AddString(go != null
                        ? "Vorehalla: '" + args[1] + "' " + (still ? "frozen" : "spawned")
                        : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_creature_anim",
                "Vorehalla: animations of ANY creature by prefab name — animator parameters, clips and what's playing now; the list also goes to dump/anim_<name>.txt. Finds the nearest living one. play StateName — turn on a state (visible on itself only), trigger Name — fire a trigger the way the game does",
                args =>
                {
                    if (args.Length < 2)
                    { args.Context?.AddString("Vorehalla: need a prefab name, e.g. GoblinBrute"); return; }

                    var target = NearestOf(args[1]);
                    if (target == null)
                    {
                        args.Context?.AddString("Vorehalla: '" + args[1] + "' isn't nearby — spawn it with the vorehalla_creature command");
                        return;
                    }

                    // "play" needs the prefab, the word and a state name, four words in all.
                    if (args.Length > 3 && args[2].ToLowerInvariant() == "play")
                    {
                        // Every animator: a creature may keep its states on a secondary
                        // one of its own.
                        var all = AnimProbe.All(target.gameObject);
                        if (all.Length == 0) { args.Context?.AddString("Vorehalla: no animator"); return; }
                        // The state name is hashed once, and HasState on each layer tells whether
                        // an animator has it; only those get the CrossFade. Example: with a main
                        // and a secondary animator where only the secondary knows the state, there
                        // is one CrossFade and one reply line.
                        int hash = Animator.StringToHash(args[3]);
                        int hit = 0;
                        foreach (var sub in all)
                        {
                            bool known = false;
                            for (int i = 0; i < sub.layerCount && !known; i++)
                                known = sub.HasState(i, hash);
                            if (!known) continue;
                            sub.CrossFade(hash, 0.1f);
                            hit++;
                            // An inactive or disabled animator that knows the state still counts
                            // as a hit, but the reply warns that nothing will show.
                            args.Context?.AddString($"Vorehalla: '{args[3]}' turned on for '" + AnimProbe.Where(sub) + "'" +
                                (sub.isActiveAndEnabled ? "" : " — but it's hidden, so nothing will be visible"));
                        }
                        if (hit == 0) args.Context?.AddString("Vorehalla: no animator knows the state '" + args[3] + "' — take the name from the clip list");
                    }
                    else if (args.Length > 3 && args[2].ToLowerInvariant() == "trigger")
                    {
                        var sync = target.GetComponent<ZSyncAnimation>();
                        if (sync == null) { args.Context?.AddString("Vorehalla: no ZSyncAnimation"); return; }
                        sync.SetTrigger(args[3]);
                        args.Context?.AddString("Vorehalla: fired trigger '" + args[3] + "'");
                    }
                    else
                    {
                        foreach (var line in AnimProbe.Describe(target.gameObject))
                        {
                            args.Context?.AddString(line);
                            VorehallaPlugin.Log.LogInfo("[animations: " + args[1] + "] " + line);
                        }
                        try
                        {
                            args.Context?.AddString("Vorehalla: written to " +
                                AnimProbe.Write(target.gameObject, args[1]));
                        }
                        catch (Exception ex)
                        {
                            args.Context?.AddString("Vorehalla: file failed to save — " + ex.Message);
                        }
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_draugr",
                "Vorehalla: spawn a Draugr in front of you; still — frozen. Spawns a regular Draugr: it rolls its weapon, three axes against one bow, and one that draws a bow won't grab you",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // Spawns the Draugr prefab; its weapon is left to the game, so one spawn can
                    // differ from the next.
                    var go = PredatorProbe.Spawn("Draugr", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Draugr " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_draugr_stop",
                "Vorehalla: freeze all nearby Draugrs. Argument go returns their movement",
                args =>
                {
                    // Switches creatures found by DraugrCommonStomach; the elite has its own
                    // stomach type and stop command.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<DraugrCommonStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Draugrs nearby" :
                        $"Vorehalla: Draugrs {(go ? "released" : "frozen")}: {n}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_draugr_belly",
                BellyHelp("Draugr"),
                args => BellyCommand<DraugrCommonStomach, DraugrBelly>(args, DraugrBelly.Setup, "Draugrs"));

            new Terminal.ConsoleCommand(
                "vorehalla_draugr_bones",
                BonesHelp("Draugr"),
                args => BonesCommand<DraugrCommonStomach>(args, "Draugrs"));

            new Terminal.ConsoleCommand(
                "vorehalla_draugr_grab",
                "Vorehalla: Draugr grab, both at once — regular and elite: they share one gesture. stretch N — how many times longer the swing is than the gesture (1 — exactly matches the gesture, more — the swing keeps playing after it), on/off — whether to do the gesture at all. No words — show only",
                args =>
                {
                    // on/off switch Enabled; "stretch" needs a number and then skips it; other
                    // words are ignored.
                    for (int i = 1; i < args.Length; i++)
                    {
                        string key = args[i].ToLowerInvariant();
                        if (key == "on")  { DraugrGrab.Enabled = true;  continue; }
                        if (key == "off") { DraugrGrab.Enabled = false; continue; }
                        if (key == "stretch" && Number(args, i + 1, out var n))
                        { DraugrGrab.Stretch = n; i++; }
                    }
                    // The gesture length from VoreGrabAnimation is printed next to the stretch it
                    // is multiplied with.
                    args.Context?.AddString("Vorehalla: Draugr grab " + (DraugrGrab.Enabled ? "on" : "OFF") +
                        $", swing is {DraugrGrab.Stretch:0.##}x longer than the gesture " +
                        $"(gesture runs {VoreGrabAnimation.Length:0.##} s)");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_belly_probe",
                "Vorehalla: measure the belly — where its surface actually sits at different sizes. bands N — how many bands to cut the torso into by height (24 by default), sizes 0,2,5,9 — which sizes to measure. Details go to dump/belly_probe.csv, the summary goes here",
                args =>
                {
                    // Defaults: 24 bands and no sizes; sizes stays null unless a usable list is
                    // typed.
                    int bands = 24;
                    float[] sizes = null;

                    for (int i = 1; i < args.Length; i++)
                    {
                        string key = args[i].ToLowerInvariant();
                        // bands is rounded to a whole count, so "bands 20.6" gives 21.
                        if (key == "bands" && Number(args, i + 1, out var n))
                        { bands = Mathf.RoundToInt(n); i++; continue; }
                        if (key == "sizes" && i + 1 < args.Length)
                        {
                            // sizes is one comma-separated word. Parts that do not parse are
                            // dropped, and if none parse the earlier value is kept. Example:
                            // "0,2,x,9" gives 0, 2 and 9.
                            var parts = args[i + 1].Split(',');
                            var list = new System.Collections.Generic.List<float>();
                            foreach (var p in parts)
                                if (float.TryParse(p, NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out var v)) list.Add(v);
                            if (list.Count > 0) sizes = list.ToArray();
                            i++; continue;
                        }
                    }

                    System.Collections.Generic.List<string> rows;
                    string file;
                    // Any exception from Run is reported in the console and logged in full, and
                    // the command stops before printing rows.
                    try { rows = BellyProbe.Run(Player.m_localPlayer, sizes, bands, out file); }
                    catch (Exception ex)
                    {
                        args.Context?.AddString("Vorehalla: measurements failed — " + ex.Message);
                        VorehallaPlugin.Log.LogError("Belly measurements: " + ex);
                        return;
                    }

                    foreach (var line in rows)
                    {
                        args.Context?.AddString(line);
                        VorehallaPlugin.Log.LogInfo("[belly probe] " + line);
                    }
                    // The file line is printed only when Run gave a non-empty name.
                    if (!string.IsNullOrEmpty(file))
                        args.Context?.AddString("Vorehalla: details written to " + file);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_stroke",
                "Vorehalla: belly stroking. on/off — whether it works at all, now — turn it on or off right now. Belly measurements (ellipsoid): flat N / rate N — forward when empty and per unit, wflat N / wrate N — the same sideways, tall N — half-height, knee N — up to what size it doesn't grow, cap N — growth ceiling. stance N — whether to straighten the BOTTOM, hips and legs (0..1, one cancels the turn entirely), square N — the same for the top, shoulders (0..1). bias N — LOWER BACK turn in degrees, plus is to the right: it corrects for the belly itself, which neither measurement sees — they look at the ends, and it's in the middle. swell N — inflate the whole belly by N times (for a proportional error), out N — push the target outward along the normal by N meters (for a constant one). margin N — gap between bodies beyond their capsules, comfort N — what share of the arm to spend. hush 0/1 — whether to suppress cloth during the pose (against cloak jitter), headpair N — the stroker's head tilt, minus is up. arms 0/1 — whether to move the arms at all (0 leaves the hands to the clip, the pose stays), ease N — how many seconds it takes the hand's target to catch up to the computed one. The host's arms on the chest, all measured from the chest bone: foldlow / foldhigh — forward below and above the fold, foldknee — where the fold sits by belly size, foldup / foldrate — up, base and increase per unit of belly, foldapart — apart. pair / unpair — form or drop a pair with the nearest player by hand. show / hide — show markers where the hands aim at: red — belly center, green — hands, yellow — front point from the measurement. Hands: lift N — lift when the belly is empty, fall N — how many units it takes to halve, square N — how much to straighten the shoulder turn (1 — all the way, 0 — don't touch it). Misc: up N / fwd N — offset of the belly center from the chest, period N — seconds per circle, side N / rise N — circle span, spread N — hand spread, down N — how far below the chest the hands are, slack N — share of arm length, fade N — fade in and out, head N — head tilt. No words — show only",
                args =>
                {
                    // Words are read one at a time. Each setting key followed by a number that
                    // parses writes its field and skips the number. A key whose number fails
                    // passes every check and is ignored, and the word after it is then read as a
                    // key on the next pass.
                    for (int i = 1; i < args.Length; i++)
                    {
                        string key = args[i].ToLowerInvariant();
                        if (key == "on")  { VoreBellyStroke.Enabled = true;  continue; }
                        if (key == "off") { VoreBellyStroke.Enabled = false; continue; }
                        if (key == "now")
                        {
                            // The player's own component is the one to forward: it's
                            // eligible everywhere, and its own handler for toggles is the
                            // same path everyone else's goes through.
                            var mine = Player.m_localPlayer != null
                                ? Player.m_localPlayer.GetComponent<VoreBellyStroke>() : null;
                            // Without a player or the component, "now" does nothing and prints
                            // nothing.
                            if (mine != null) mine.ToggleNetworked();
                            continue;
                        }

                        if (key == "flat" && Number(args, i + 1, out var flat)) { VoreBellyStroke.Flat = flat; i++; continue; }
                        if (key == "rate" && Number(args, i + 1, out var rate)) { VoreBellyStroke.Rate = rate; i++; continue; }
                        if (key == "wflat" && Number(args, i + 1, out var wflat)) { VoreBellyStroke.FlatWide = wflat; i++; continue; }
                        if (key == "wrate" && Number(args, i + 1, out var wrate)) { VoreBellyStroke.WideRate = wrate; i++; continue; }
                        if (key == "tall" && Number(args, i + 1, out var tall)) { VoreBellyStroke.Tall = tall; i++; continue; }
                        if (key == "knee" && Number(args, i + 1, out var knee)) { VoreBellyStroke.Knee = knee; i++; continue; }
                        if (key == "cap" && Number(args, i + 1, out var cap)) { VoreBellyStroke.Cap = cap; i++; continue; }
                        if (key == "up" && Number(args, i + 1, out var up)) { VoreBellyStroke.CenterUp = up; i++; continue; }
                        if (key == "fwd" && Number(args, i + 1, out var fwd)) { VoreBellyStroke.CenterFwd = fwd; i++; continue; }
                        if (key == "period" && Number(args, i + 1, out var period)) { VoreBellyStroke.Period = period; i++; continue; }
                        if (key == "side" && Number(args, i + 1, out var side)) { VoreBellyStroke.LoopSide = side; i++; continue; }
                        if (key == "rise" && Number(args, i + 1, out var rise)) { VoreBellyStroke.LoopUp = rise; i++; continue; }
                        if (key == "spread" && Number(args, i + 1, out var spread)) { VoreBellyStroke.Spread = spread; i++; continue; }
                        if (key == "down" && Number(args, i + 1, out var down)) { VoreBellyStroke.Down = down; i++; continue; }
                        if (key == "lift" && Number(args, i + 1, out var lift)) { VoreBellyStroke.Lift = lift; i++; continue; }
                        if (key == "fall" && Number(args, i + 1, out var fall)) { VoreBellyStroke.LiftFall = fall; i++; continue; }
                        // square and stance are clamped to 0..1, so "square 2" gives 1.
                        if (key == "square" && Number(args, i + 1, out var square)) { VoreBellyStroke.Square = Mathf.Clamp01(square); i++; continue; }
                        if (key == "limit" && Number(args, i + 1, out var limit)) { VoreBellyStroke.Limit = limit; i++; continue; }
                        if (key == "lower" && Number(args, i + 1, out var lower)) { VoreBellyStroke.Lower = lower; i++; continue; }
                        if (key == "stance" && Number(args, i + 1, out var stance)) { VoreBellyStroke.Stance = Mathf.Clamp01(stance); i++; continue; }
                        if (key == "bias" && Number(args, i + 1, out var bias)) { VoreBellyStroke.Bias = bias; i++; continue; }
                        // passes is rounded and held between 1 and 16: "passes 0" gives 1 and
                        // "passes 40" gives 16.
                        if (key == "passes" && Number(args, i + 1, out var passes)) { VoreBellyStroke.Passes = Mathf.Clamp(Mathf.RoundToInt(passes), 1, 16); i++; continue; }
                        // Forms or drops a pair with the nearest player by hand.
                        if (key == "pair" || key == "unpair")
                        {
                            var mine = Player.m_localPlayer != null
                                ? Player.m_localPlayer.GetComponent<VorePairStroke>() : null;
                            // pair and unpair need this player's VorePairStroke; without it each
                            // reports and moves on to the next word.
                            if (mine == null) { args.Context?.AddString("Vorehalla: no pair record"); continue; }
                            if (key == "unpair") { mine.Stop(); args.Context?.AddString("Vorehalla: pair dropped"); continue; }

                            // NearestPlayer picks the partner, and after Begin the Role is read
                            // back: it stays None when pairing failed.
                            var near = NearestPlayer();
                            if (near == null) { args.Context?.AddString("Vorehalla: no other player nearby"); continue; }
                            mine.Begin(near);
                            args.Context?.AddString(mine.Role != VoreStrokeRole.None
                                ? "Vorehalla: stroking '" + near.name + "'"
                                : "Vorehalla: pairing failed — someone's already busy");
                            continue;
                        }
                        if (key == "foldlow" && Number(args, i + 1, out var foldLow)) { VoreBellyStroke.FoldLow = foldLow; i++; continue; }
                        if (key == "foldhigh" && Number(args, i + 1, out var foldHigh)) { VoreBellyStroke.FoldHigh = foldHigh; i++; continue; }
                        if (key == "foldknee" && Number(args, i + 1, out var foldKnee)) { VoreBellyStroke.FoldKnee = foldKnee; i++; continue; }
                        if (key == "foldup" && Number(args, i + 1, out var foldUp)) { VoreBellyStroke.FoldUpBase = foldUp; i++; continue; }
                        if (key == "foldrate" && Number(args, i + 1, out var foldRate)) { VoreBellyStroke.FoldUpRate = foldRate; i++; continue; }
                        if (key == "foldapart" && Number(args, i + 1, out var foldApart)) { VoreBellyStroke.FoldApart = foldApart; i++; continue; }
                        if (key == "margin" && Number(args, i + 1, out var margin)) { VoreStance.Margin = margin; i++; continue; }
                        if (key == "comfort" && Number(args, i + 1, out var comfort)) { VoreStance.Comfort = comfort; i++; continue; }
                        if (key == "swell" && Number(args, i + 1, out var swell)) { VoreBellyStroke.Swell = swell; i++; continue; }
                        if (key == "out" && Number(args, i + 1, out var outward)) { VoreBellyStroke.Out = outward; i++; continue; }
                        if (key == "hush" && Number(args, i + 1, out var hush)) { VoreBellyStroke.Hush = hush > 0.5f; i++; continue; }
                        if (key == "headpair" && Number(args, i + 1, out var headPair)) { VoreBellyStroke.HeadTiltPair = headPair; i++; continue; }
                        if (key == "arms" && Number(args, i + 1, out var arms)) { VoreBellyStroke.Arms = arms > 0.5f; i++; continue; }
                        if (key == "ease" && Number(args, i + 1, out var ease)) { VoreBellyStroke.Ease = ease; i++; continue; }
                        if (key == "show") { VoreBellyStroke.Show = true;  continue; }
                        if (key == "hide") { VoreBellyStroke.Show = false; continue; }

                        if (key == "slack" && Number(args, i + 1, out var slack)) { VoreBellyStroke.Slack = slack; i++; continue; }
                        if (key == "fade" && Number(args, i + 1, out var fade)) { VoreBellyStroke.Fade = fade; i++; continue; }
                        if (key == "head" && Number(args, i + 1, out var head)) { VoreBellyStroke.HeadTilt = head; i++; continue; }
                    }

                    // The report reads this player's stroke and belly; with no belly the bulge is
                    // 0, and with no stroke the per-pair lines are skipped.
                    var mineStroke = Player.m_localPlayer != null
                        ? Player.m_localPlayer.GetComponent<VoreBellyStroke>() : null;
                    var mineBelly = Player.m_localPlayer != null
                        ? Player.m_localPlayer.GetComponent<VoreBelly>() : null;
                    float bulge = mineBelly != null ? mineBelly.CurrentBulge : 0f;
                    // t is how far the bulge sits above Knee, up to Cap. The Max keeps the clamp's
                    // upper bound from falling below Knee when Cap is smaller. Example with Knee 1
                    // and Cap 5: bulge 0.5 gives 0, 3 gives 2, 7 gives 4; forward is then Flat +
                    // Rate × t.
                    float t = Mathf.Clamp(bulge, VoreBellyStroke.Knee,
                        Mathf.Max(VoreBellyStroke.Knee, VoreBellyStroke.Cap)) - VoreBellyStroke.Knee;
                    // Show writes each report line through args; the CAP note appears once the
                    // bulge reaches Cap.
                    Show("Vorehalla: stroking " + (VoreBellyStroke.Enabled ? "on" : "OFF") +
                        ", currently " + (mineStroke != null && mineStroke.Active ? "stroking" : "not stroking") +
                        "; " +
                        $"belly {bulge:0.##} -> forward " +
                        $"{VoreBellyStroke.Flat + VoreBellyStroke.Rate * t:0.###} m, " +
                        $"sideways {VoreBellyStroke.FlatWide + VoreBellyStroke.WideRate * t:0.###} m, " +
                        $"up {VoreBellyStroke.Tall * VoreBellyStroke.Swell:0.###} m" +
                        $" (swell {VoreBellyStroke.Swell:0.##}, offset {VoreBellyStroke.Out:0.###} m)" +
                        (bulge >= VoreBellyStroke.Cap ? " — CAP, growing no further" : ""),
                        ref args);
                    // What the margin is applied to when it's chosen: the distance to the
                    // OTHER body, and whether the belly is what's pushing the spot away.
                    if (mineStroke != null)
                    {
                        var pairHere = Player.m_localPlayer.GetComponent<VorePairStroke>();
                        // The host line appears only when this player is the Giver with a loaded
                        // partner; hostBulge comes from the partner's VoreSync, 0 without one.
                        if (pairHere != null && pairHere.Role == VoreStrokeRole.Giver && pairHere.Other != null)
                        {
                            // The same per-position geometry the pose uses, so this is
                            // really the point it tries to take.
                            var host = pairHere.Other;
                            var hostSync = host.GetComponent<VoreSync>();
                            float hostBulge = hostSync != null ? hostSync.Bulge : 0f;
                            // The spot distance is measured from the host's position, capsules is
                            // the sum of the two radii, and the belly offset here uses
                            // Min(hostBulge, Cap) without subtracting Knee.
                            Show($"  stance: host belly {hostBulge:0.##}, spot " +
                                $"{Vector3.Distance(VoreStance.Spot(host, Player.m_localPlayer, hostBulge), host.transform.position):0.###} m " +
                                $"from his axis; capsules {host.GetRadius() + Player.m_localPlayer.GetRadius():0.###}, " +
                                $"belly offset {VoreBellyStroke.Flat + VoreBellyStroke.Rate * Mathf.Min(hostBulge, VoreBellyStroke.Cap):0.###}",
                                ref args);
                        }
                        Show(
                            $"  stance: gap {VoreStance.Margin:0.###} m beyond capsules, " +
                            $"arm share {VoreStance.Comfort:0.##}" +
                            (pairHere != null && pairHere.Role == VoreStrokeRole.Giver && pairHere.Other != null
                                ? ", currently to the host " +
                                  $"{Vector3.Distance(Player.m_localPlayer.transform.position, pairHere.Other.transform.position):0.###} m"
                                : ""),
                            ref args);
                        Show($"  arms: {(VoreBellyStroke.Arms ? "moved" : "LEFT TO CLIP")}, " +
                            $"target easing {VoreBellyStroke.Ease:0.###} s", ref args);
                        // The host's arms on the chest at this belly size, from the fold settings.
                        float chestForward = Mathf.Lerp(VoreBellyStroke.FoldLow, VoreBellyStroke.FoldHigh,
                            Mathf.InverseLerp(VoreBellyStroke.FoldKnee - 1f, VoreBellyStroke.FoldKnee, Mathf.Max(0f, bulge)));
                        // chestForward, just above, blends FoldLow into FoldHigh over the one unit
                        // of bulge below FoldKnee: with FoldKnee 3, a bulge of 2 or less gives
                        // FoldLow, 2.5 the midpoint, 3 or more FoldHigh. chestUp grows linearly,
                        // FoldUpBase + FoldUpRate × bulge, with a negative bulge read as 0.
                        float chestUp = VoreBellyStroke.FoldUpBase + VoreBellyStroke.FoldUpRate * Mathf.Max(0f, bulge);
                        if (mineStroke != null)
                            Show($"  arms on chest at belly {bulge:0.##}: forward {chestForward:0.###}, " +
                                $"up {chestUp:0.###}, apart {VoreBellyStroke.FoldApart:0.###} " +
                                $"(foldlow {VoreBellyStroke.FoldLow:0.###}, " +
                                $"foldhigh {VoreBellyStroke.FoldHigh:0.###}, " +
                                $"foldknee {VoreBellyStroke.FoldKnee:0.##}, " +
                                $"foldup {VoreBellyStroke.FoldUpBase:0.###} + " +
                                $"foldrate {VoreBellyStroke.FoldUpRate:0.####})", ref args);
                        Show(pairHere == null || pairHere.Role == VoreStrokeRole.None
                            ? "  pair: none"
                            : $"  pair: role {pairHere.Role}, partner " +
                              (pairHere.Other != null ? pairHere.Other.name : "not loaded"), ref args);
                        // Prints the hip and shoulder turns held by the stroke component, next to
                        // the settings that straighten them.
                        Show($"  turn: hips was {mineStroke.TurnedLow:0.#}° -> left {mineStroke.LeftLow:0.#}°; " +
                             $"shoulders was {mineStroke.Turned:0.#}° -> left {mineStroke.Left:0.#}° " +
                             $"(passes {VoreBellyStroke.Passes}, " +
                             $"bottom {VoreBellyStroke.Stance:0.##}, top {VoreBellyStroke.Square:0.##}, " +
                             $"lower-back turn {VoreBellyStroke.Bias:0.#}°)", ref args);
                        // Where the anchors actually were when the pose was computed, in
                        // character coordinates so it can be checked against the model
                        // directly: sideways, forward, height.
                        var f = Player.m_localPlayer.transform;
                        // The three marks are world positions; InverseTransformPoint turns them
                        // into this player's local axes.
                        Vector3 c = f.InverseTransformPoint(mineStroke.CentreMark);
                        Vector3 l = f.InverseTransformPoint(mineStroke.LeftMark);
                        Vector3 r = f.InverseTransformPoint(mineStroke.RightMark);
                        // Local x is sideways, z forward and y up, so the printout orders them x;
                        // z; y.
                        Show($"  targets in character axes (sideways; forward; height): " +
                             $"center ({c.x:0.###}; {c.z:0.###}; {c.y:0.###}), " +
                             $"left ({l.x:0.###}; {l.z:0.###}; {l.y:0.###}), " +
                             $"right ({r.x:0.###}; {r.z:0.###}; {r.y:0.###})", ref args);
                        Show("  markers " + (VoreBellyStroke.Show ? "shown" : "hidden") +
                            " — the word show turns them on, hide removes them", ref args);
                    }
                    Show($"  measurements: flat {VoreBellyStroke.Flat:0.###} + rate {VoreBellyStroke.Rate:0.####}, " +
                         $"wflat {VoreBellyStroke.FlatWide:0.###} + wrate {VoreBellyStroke.WideRate:0.####}, " +
                         $"tall {VoreBellyStroke.Tall:0.###}, " +
                         $"knee {VoreBellyStroke.Knee:0.##}, cap {VoreBellyStroke.Cap:0.##}", ref args);
                    Show($"  center: up {VoreBellyStroke.CenterUp:0.###}, fwd {VoreBellyStroke.CenterFwd:0.###}; " +
                         $"circle: period {VoreBellyStroke.Period:0.##} s, " +
                         $"side {VoreBellyStroke.LoopSide:0.##}, " +
                         $"rise {VoreBellyStroke.LoopUp:0.##}", ref args);
                    // The effective lift shrinks with the bulge: Lift / (1 + bulge / LiftFall),
                    // with LiftFall floored at 0.01. Example: Lift 0.1 and LiftFall 2 give 0.1 at
                    // bulge 0 and 0.05 at bulge 2, half when the bulge equals LiftFall.
                    Show($"  hands: spread {VoreBellyStroke.Spread:0.##}, " +
                         $"down {VoreBellyStroke.Down:0.##}, " +
                         $"lift {VoreBellyStroke.Lift / (1f + bulge / Mathf.Max(0.01f, VoreBellyStroke.LiftFall)):0.###} " +
                         $"(lift {VoreBellyStroke.Lift:0.##}, fall {VoreBellyStroke.LiftFall:0.##}), " +
                         $"shoulder straightening {VoreBellyStroke.Square:0.##} (limit {VoreBellyStroke.Limit:0.#}°, " +
                         $"onto lower back {VoreBellyStroke.Lower:0.##}), " +
                         $"slack {VoreBellyStroke.Slack:0.##}; " +
                         $"fade {VoreBellyStroke.Fade:0.##} s, " +
                         $"cloth {(VoreBellyStroke.Hush ? "suppressed" : "untouched")}, " +
                         $"head own {VoreBellyStroke.HeadTilt:0.#}° / other {VoreBellyStroke.HeadTiltPair:0.#}°; " +
                         $"head {VoreBellyStroke.HeadTilt:0.#}°", ref args);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_draugr_elite",
                "Vorehalla: spawn a Draugr Elite in front of you; still — frozen. It fights with a sword, and it only has one: no roll like the regular one",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // Draugr Elite spawns from the Draugr_Elite prefab.
                    var go = PredatorProbe.Spawn("Draugr_Elite", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Draugr Elite " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_draugr_elite_stop",
                "Vorehalla: freeze all nearby Draugr Elites. Argument go returns their movement",
                args =>
                {
                    // Switches creatures found by DraugrEliteStomach and reports the count.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<DraugrEliteStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Draugr Elites nearby" :
                        $"Vorehalla: Draugr Elites {(go ? "released" : "frozen")}: {n}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_draugr_elite_belly",
                BellyHelp("Draugr Elite"),
                args => BellyCommand<DraugrEliteStomach, DraugrEliteBelly>(args, DraugrEliteBelly.Setup, "Draugr Elites"));

            new Terminal.ConsoleCommand(
                "vorehalla_draugr_elite_bones",
                BonesHelp("Draugr Elite"),
                args => BonesCommand<DraugrEliteStomach>(args, "Draugr Elites"));

            new Terminal.ConsoleCommand(
                "vorehalla_cultist",
                "Vorehalla: spawn a Cultist in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // The Cultist spawns from the Fenring_Cultist prefab.
                    var go = PredatorProbe.Spawn("Fenring_Cultist", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Cultist " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_cultist_stop",
                "Vorehalla: freeze all nearby Cultists. Argument go returns their movement",
                args =>
                {
                    // Switches creatures found by CultistStomach and reports how many.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<CultistStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Cultists nearby" : $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_cultist_belly",
                BellyHelp("Cultist"),
                args => BellyCommand<CultistStomach, CultistBelly>(args, CultistBelly.Setup, "Cultists"));

            new Terminal.ConsoleCommand(
                "vorehalla_cultist_bones",
                BonesHelp("Cultist"),
                args => BonesCommand<CultistStomach>(args, "Cultists"));

            new Terminal.ConsoleCommand(
                "vorehalla_cultist_anim",
                "Vorehalla: Cultist animations — animator parameters, clips and what's playing right now; the list also goes to dump/anim_Cultist.txt. play StateName — turn on a state, trigger Name — fire a trigger the way the game does",
                args =>
                {
                    var target = Nearest<CultistStomach>();
                    if (target == null) { args.Context?.AddString("Vorehalla: no Cultist nearby"); return; }

                    // Same three branches as vorehalla_troll_anim: "play" cross-fades the first
                    // Animator, "trigger" goes through ZSyncAnimation, anything else describes and
                    // writes the file.
                    if (args.Length > 2 && args[1].ToLowerInvariant() == "play")
                    {
                        var animator = target.GetComponentInChildren<Animator>();
                        if (animator == null) { args.Context?.AddString("Vorehalla: no animator"); return; }
                        animator.CrossFade(args[2], 0.1f);
                        args.Context?.AddString($"Vorehalla: state '{args[2]}' turned on");
                    }
                    else if (args.Length > 2 && args[1].ToLowerInvariant() == "trigger")
                    {
                        var anim = target.GetComponent<ZSyncAnimation>();
                        if (anim == null) { args.Context?.AddString("Vorehalla: no ZSyncAnimation"); return; }
                        anim.SetTrigger(args[2]);
                        args.Context?.AddString($"Vorehalla: fired trigger '{args[2]}'");
                    }
                    else
                    {
                        foreach (var line in AnimProbe.Describe(target.gameObject))
                        {
                            args.Context?.AddString(line);
                            VorehallaPlugin.Log.LogInfo("[animations: Cultist] " + line);
                        }
                        try
                        {
                            args.Context?.AddString("Vorehalla: written to " +
                                AnimProbe.Write(target.gameObject, "Cultist"));
                        }
                        catch (Exception ex)
                        {
                            args.Context?.AddString("Vorehalla: file failed to save — " + ex.Message);
                        }
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_geirrhafa",
                "Vorehalla: spawn Geirrhafa in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // Geirrhafa spawns from the Fenring_Cultist_Hildir prefab.
                    var go = PredatorProbe.Spawn("Fenring_Cultist_Hildir", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Geirrhafa " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_geirrhafa_stop",
                "Vorehalla: freeze all nearby Geirrhafas. Argument go returns their movement",
                args =>
                {
                    // Switches creatures found by GeirrhafaStomach and reports how many.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<GeirrhafaStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Geirrhafa nearby" : $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_geirrhafa_belly",
                BellyHelp("Geirrhafa"),
                args => BellyCommand<GeirrhafaStomach, GeirrhafaBelly>(args, GeirrhafaBelly.Setup, "Geirrhafas"));

            new Terminal.ConsoleCommand(
                "vorehalla_geirrhafa_bones",
                BonesHelp("Geirrhafa"),
                args => BonesCommand<GeirrhafaStomach>(args, "Geirrhafas"));

            new Terminal.ConsoleCommand(
                "vorehalla_geirrhafa_anim",
                "Vorehalla: Geirrhafa animations — animator parameters, clips and what's playing right now; the list also goes to dump/anim_Geirrhafa.txt. play StateName — turn on a state, trigger Name — fire a trigger the way the game does",
                args =>
                {
                    var target = Nearest<GeirrhafaStomach>();
                    if (target == null) { args.Context?.AddString("Vorehalla: no Geirrhafa nearby"); return; }

                    // Same three branches as the troll and cultist anim commands, on the nearest
                    // GeirrhafaStomach.
                    if (args.Length > 2 && args[1].ToLowerInvariant() == "play")
                    {
                        var animator = target.GetComponentInChildren<Animator>();
                        if (animator == null) { args.Context?.AddString("Vorehalla: no animator"); return; }
                        animator.CrossFade(args[2], 0.1f);
                        args.Context?.AddString($"Vorehalla: state '{args[2]}' turned on");
                    }
                    else if (args.Length > 2 && args[1].ToLowerInvariant() == "trigger")
                    {
                        var anim = target.GetComponent<ZSyncAnimation>();
                        if (anim == null) { args.Context?.AddString("Vorehalla: no ZSyncAnimation"); return; }
                        anim.SetTrigger(args[2]);
                        args.Context?.AddString($"Vorehalla: fired trigger '{args[2]}'");
                    }
                    else
                    {
                        foreach (var line in AnimProbe.Describe(target.gameObject))
                        {
                            args.Context?.AddString(line);
                            VorehallaPlugin.Log.LogInfo("[animations: Geirrhafa] " + line);
                        }
                        try
                        {
                            args.Context?.AddString("Vorehalla: written to " +
                                AnimProbe.Write(target.gameObject, "Geirrhafa"));
                        }
                        catch (Exception ex)
                        {
                            args.Context?.AddString("Vorehalla: file failed to save — " + ex.Message);
                        }
                    }
                });

            // Argument "time" turns the time-of-day restriction off and on.
            new Terminal.ConsoleCommand(
                "vorehalla_fenring_spawns",
                "Vorehalla: Fenring spawn. First number — how many times MORE OFTEN, second — how many times DENSER (cap per area). The words time any let it spawn at any time of day, time own restores its own. Without arguments — show the entries in full",
                args =>
                {
                    bool changed = false;

                    // The first two words are read by position: a number first sets Faster, a
                    // number second sets Denser, each floored at 0.01.
                    if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var faster))
                    {
                        FenringSpawns.Faster = Mathf.Max(0.01f, faster);
                        changed = true;
                    }
                    if (args.Length > 2 && float.TryParse(args[2], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var denser))
                    {
                        FenringSpawns.Denser = Mathf.Max(0.01f, denser);
                        changed = true;
                    }
                    // "time" can appear anywhere; only "own" after it restores the own time
                    // window, and any other word allows any time.
                    for (int i = 1; i + 1 < args.Length; i++)
                    {
                        if (args[i].ToLowerInvariant() != "time") continue;
                        FenringSpawns.AnyTime = args[i + 1].ToLowerInvariant() != "own";
                        changed = true;
                    }
                    // Refresh runs only after a change; the listing always follows.
                    if (changed) FenringSpawns.Refresh();

                    int seen = 0;
                    foreach (var entry in FenringSpawns.Attached)
                    {
                        seen++;
                        args.Context?.AddString("  " + FenringSpawns.Describe(entry));
                    }

                    // seen counts the Attached entries; zero gets the "be in the world" line.
                    args.Context?.AddString(seen == 0
                        ? "Vorehalla: no Fenring spawn entries found — you need to be in the world"
                        : $"Vorehalla: Fenring is {FenringSpawns.Faster:0.##}x more often " +
                          $"and {FenringSpawns.Denser:0.##}x denser, entries {seen}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_fenring_bite",
                "Vorehalla: bite share among close-range hits, 0..1. The rest goes to the claws. Without an argument — show what it currently attacks and swallows with",
                args =>
                {
                    if (args.Length > 1 && float.TryParse(args[1], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var chance))
                        FenringBite.BiteChance = Mathf.Clamp01(chance);

                    // The two shares are BiteChance and its complement: 0.3 prints 30% teeth and
                    // 70% claws.
                    args.Context?.AddString($"Vorehalla: teeth {FenringBite.BiteChance:P0} " +
                        "('attack_claw1', swallow), " +
                        $"claws {1f - FenringBite.BiteChance:P0} " +
                        "('attack_claw0', strike)");

                    var target = Nearest<FenringStomach>();
                    var inv = target != null ? target.GetComponent<Humanoid>()?.GetInventory() : null;
                    if (inv == null)
                        args.Context?.AddString("  no living Fenring nearby — can't show its weapon");
                    else foreach (var it in inv.GetAllItems())
                    {
                        var attack = it?.m_shared?.m_attack;
                        if (attack == null) continue;
                        // Each attack item is listed with its animation, its random-animation
                        // setting and, when set, the AI-prioritised flag.
                        args.Context?.AddString(
                            $"  {it.m_dropPrefab?.name ?? "?"}: '{attack.m_attackAnimation}'" +
                            $", animation roll {attack.m_attackRandomAnimations}" +
                            (it.m_shared.m_aiPrioritized ? ", flagged" : ""));
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_fenring_anim",
                "Vorehalla: Fenring animations — animator parameters, clips and what's playing right now; the list also goes to dump/anim_Fenring.txt. play StateName — turn on a state on the nearest one, trigger Name — fire a trigger the way the game does",
                args =>
                {
                    var target = Nearest<FenringStomach>();
                    if (target == null) { args.Context?.AddString("Vorehalla: no Fenring nearby"); return; }

                    // Same three branches as the other anim commands, on the nearest
                    // FenringStomach.
                    if (args.Length > 2 && args[1].ToLowerInvariant() == "play")
                    {
                        var animator = target.GetComponentInChildren<Animator>();
                        if (animator == null) { args.Context?.AddString("Vorehalla: no animator"); return; }
                        animator.CrossFade(args[2], 0.1f);
                        args.Context?.AddString($"Vorehalla: state '{args[2]}' turned on");
                    }
                    else if (args.Length > 2 && args[1].ToLowerInvariant() == "trigger")
                    {
                        var anim = target.GetComponent<ZSyncAnimation>();
                        if (anim == null) { args.Context?.AddString("Vorehalla: no ZSyncAnimation"); return; }
                        anim.SetTrigger(args[2]);
                        args.Context?.AddString($"Vorehalla: fired trigger '{args[2]}'");
                    }
                    else
                    {
                        foreach (var line in AnimProbe.Describe(target.gameObject))
                        {
                            args.Context?.AddString(line);
                            VorehallaPlugin.Log.LogInfo("[animations: Fenring] " + line);
                        }
                        try
                        {
                            args.Context?.AddString("Vorehalla: written to " +
                                AnimProbe.Write(target.gameObject, "Fenring"));
                        }
                        catch (Exception ex)
                        {
                            args.Context?.AddString("Vorehalla: file failed to save — " + ex.Message);
                        }
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_fenring_belly",
                BellyHelp("Fenring"),
                args => BellyCommand<FenringStomach, FenringBelly>(args, FenringBelly.Setup, "Fenrings"));

            new Terminal.ConsoleCommand(
                "vorehalla_fenring_bones",
                BonesHelp("Fenring"),
                args => BonesCommand<FenringStomach>(args, "Fenrings"));

            new Terminal.ConsoleCommand(
                "vorehalla_bear_stop",
                "Vorehalla: freeze all nearby Bears. Argument go returns their movement and hunting",
                args =>
                {
                    // Switches creatures found by BearStomach and reports how many.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<BearStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Bears nearby" : $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_vorekyrie_bones",
                "Vorehalla: show the Vorekyrie model rig — meshes and bones with their positions. It's used to pick the anchor bone for the belly",
                args =>
                {
                    // The first VorekyrieBelly among CreatureBelly.Live is used; the Linq calls
                    // are written as plain static calls.
                    var any = System.Linq.Enumerable.FirstOrDefault(
                        System.Linq.Enumerable.OfType<VorekyrieBelly>(CreatureBelly.Live));
                    if (any == null)
                    { args.Context?.AddString("Vorehalla: no living Vorekyrie"); return; }

                    foreach (var line in any.DescribeModel())
                    {
                        args.Context?.AddString(line);
                        VorehallaPlugin.Log.LogInfo("[bones] " + line);
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_prefabs",
                "Vorehalla: dump all visible game prefabs into dump/prefabs.csv — name, what it's made of, size, materials. Needed for picking other assets",
                args =>
                {
                    try
                    {
                        // A count of zero is taken to mean that there is no scene yet.
                        var (path, n) = PrefabDumper.Run();
                        args.Context?.AddString(n > 0
                            ? $"Vorehalla: prefabs dumped — {n}"
                            : "Vorehalla: no scene yet, enter the world");
                    }
                    catch (Exception ex)
                    {
                        args.Context?.AddString("Vorehalla: dump failed, details in the log");
                        VorehallaPlugin.Log.LogError("Prefab dump failed: " + ex);
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_material",
                "Vorehalla: show a prefab's materials and their color properties. Needed to see whether something can be recolored",
                args =>
                {
                    if (args.Length < 2)
                    { args.Context?.AddString("Vorehalla: need a prefab name, e.g. CreepProp_wall01"); return; }
                    // Each line goes to the console and, tagged, to the log.
                    foreach (var line in PrefabDumper.DescribeMaterials(args[1]))
                    {
                        args.Context?.AddString(line);
                        VorehallaPlugin.Log.LogInfo("[material] " + line);
                    }
                });

            // Unlike the creature commands this doesn't aim anywhere: the room is
            // around the player, and the point of it is to look around from inside.
            new Terminal.ConsoleCommand(
                "vorehalla_room",
                "Vorehalla: inside the stomach. No arguments — go inside, out — go back, remove — tear it down and return to the spawn point, probe — what's lighting the inside. Tuning: sac or box, radius N, stretch N, turn N — lay the sac on its side by N degrees (90 — the tube sideways, the pole folds move off the ceiling and floor to the sides), segments N, lumps N, spire N, sidespire N, spireround N, speed N, tiling N, floor on/off, depth N, water on/off/N, boil N, boilmax N, boillife N, bubbles EffectName, watercolor R G B, clear on/off, waterdepth N, light on/off/N, hold N — how far the player is let go (fractions), camera N — how far the camera, follow N — how many meters the predator must move before the camera follows, margin N — how many times wider the hit wall is than the visible one, sun on/off, sunlight R G B, reflect on/off, fog on/off, shroud on/off, shroudscale N, ambient R G B, mat PrefabName, matname MaterialNameFragment (a dash — any), color R G B. Editing rebuilds it",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }

                    // out, probe and remove each work alone and return.
                    if (args.Length > 1 && args[1].ToLowerInvariant() == "out")
                    {
                        args.Context?.AddString(VoreStomachRoom.Leave(me, out var why)
                            ? "Vorehalla: heading out" : "Vorehalla: " + why);
                        return;
                    }
                    if (args.Length > 1 && args[1].ToLowerInvariant() == "probe")
                    {
                        foreach (var line in VoreStomachRoom.Probe())
                        {
                            args.Context?.AddString(line);
                            VorehallaPlugin.Log.LogInfo("[light] " + line);
                        }
                        return;
                    }
                    if (args.Length > 1 && args[1].ToLowerInvariant() == "remove")
                    {
                        args.Context?.AddString(VoreStomachRoom.Remove(me, out var how)
                            ? "Vorehalla: stomach removed, you were carried outside" : "Vorehalla: " + how);
                        return;
                    }

                    // No early return: changes made while standing in the stomach
                    // need the rebuild too, or they wait for the next trip in.
                    if (ReadRoomSettings(args, args.Context) && VoreStomachRoom.Exists)
                    {
                        // When settings were read and a room exists, it is rebuilt at once, and a
                        // failed build stops with Build's reason. A player already inside then
                        // stays as they are.
                        if (!VoreStomachRoom.Build(out var how)) { args.Context?.AddString("Vorehalla: " + how); return; }
                        args.Context?.AddString("Vorehalla: stomach rebuilt");
                        // Inside already — nothing more to do
                        if (VoreStomachRoom.IsInside(me.transform.position)) return;
                    }

                    // Every other case, no words included, enters the room; a refusal prints
                    // Enter's reason.
                    args.Context?.AddString(VoreStomachRoom.Enter(me, out var reason)
                        ? "Vorehalla: you were swallowed" : "Vorehalla: " + reason);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_serpent",
                "Vorehalla: spawn a Serpent in the water where you're looking; still — frozen. No water found nearby — it'll land on ground",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";

                    // SeaProbe.Spawn gives an error for the reply on failure and a note on
                    // success, which the reply appends.
                    var go = SeaProbe.Spawn("Serpent", me, still, out var error, out var note);
                    args.Context?.AddString(go != null
                        ? "Vorehalla: Serpent " + (still ? "frozen" : "spawned") + " — " + note
                        : "Vorehalla: failed — " + error);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_serpent_bones",
                BonesHelp("Serpent"),
                args => BonesCommand(args, "Serpent", "Serpents"));

            new Terminal.ConsoleCommand(
                "vorehalla_bonemaw",
                "Vorehalla: spawn Bonemaw in the water where you're looking; still — frozen. No water found nearby — it'll land on ground",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";

                    var go = SeaProbe.Spawn("BonemawSerpent", me, still, out var error, out var note);
                    args.Context?.AddString(go != null
                        ? "Vorehalla: Bonemaw " + (still ? "frozen" : "spawned") + " — " + note
                        : "Vorehalla: failed — " + error);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_bonemaw_bones",
                BonesHelp("Bonemaw"),
                args => BonesCommand(args, "BonemawSerpent", "Bonemaws"));

            new Terminal.ConsoleCommand(
                "vorehalla_deepterror",
                "Vorehalla: spawn Deep Terror — a leech grown tenfold. Spawns in the water where you're looking; still — frozen, so you can inspect it. No water found nearby — it'll land on ground",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";

                    // Same SeaProbe path as the Serpent, using the DeepTerror prefab name.
                    var go = SeaProbe.Spawn("DeepTerror", me, still, out var error, out var note);
                    if (go == null)
                        args.Context?.AddString("Vorehalla: failed — " + error);
                    else
                    {
                        args.Context?.AddString("Vorehalla: Deep Terror " + (still ? "frozen" : "spawned") + " — " + note);

                        // A line for its own numbers rather than the shared one: that one
                        // reads a world spawn entry, and this creature never sits in one.
                        if (!string.IsNullOrEmpty(Vorehalla.Dev.DeepTerror.Summary))
                            args.Context?.AddString("Vorehalla: " + Vorehalla.Dev.DeepTerror.Summary);
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_mistserpent",
                "Vorehalla: spawn Mist Serpent — a leech grown threefold. Spawns in the water where you're looking; still — frozen, so you can inspect it. No water found nearby — it'll land on ground",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";

                    var go = SeaProbe.Spawn("MistSerpent", me, still, out var error, out var note);
                    if (go == null)
                        args.Context?.AddString("Vorehalla: failed — " + error);
                    else
                    {
                        args.Context?.AddString("Vorehalla: Mist Serpent " + (still ? "frozen" : "spawned") + " — " + note);
                        if (!string.IsNullOrEmpty(Vorehalla.Dev.MistSerpent.Summary))
                            args.Context?.AddString("Vorehalla: " + Vorehalla.Dev.MistSerpent.Summary);
                    }
                });

            new Terminal.ConsoleCommand(
                "vorehalla_mistserpent_bones",
                BonesHelp("Mist Serpent"),
                args => BonesCommand(args, "MistSerpent", "Mist Serpents"));

            new Terminal.ConsoleCommand(
                "vorehalla_mistserpent_belly",
                BellyHelp("Mist Serpent"),
                args => BellyCommand<MistSerpentStomach, MistSerpentBelly>(args, MistSerpentBelly.Setup, "Mist Serpents"));

            new Terminal.ConsoleCommand(
                "vorehalla_seeker",
                "Vorehalla: spawn a Seeker Soldier in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // The Seeker Soldier spawns from the SeekerBrute prefab.
                    var go = PredatorProbe.Spawn("SeekerBrute", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Seeker Soldier " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_seeker_bones",
                BonesHelp("Seeker Soldier"),
                args => BonesCommand<SeekerStomach>(args, "Seeker Soldiers"));

            new Terminal.ConsoleCommand(
                "vorehalla_trollfrost",
                "Vorehalla: spawn a Gammeltroll in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // The Gammeltroll spawns from the TrollFrost prefab.
                    var go = PredatorProbe.Spawn("TrollFrost", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Gammeltroll " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_trollfrost_bones",
                BonesHelp("Gammeltroll"),
                args => BonesCommand(args, "TrollFrost", "Gammeltrolls"));

            new Terminal.ConsoleCommand(
                "vorehalla_moose",
                "Vorehalla: spawn a Moose in front of you; still — frozen, hold — frozen mid-stance, to inspect the hoof stomp",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    // "hold" also sets still, as in vorehalla_deer.
                    bool still = false, hold = false;
                    for (int i = 1; i < args.Length; i++)
                    {
                        string key = args[i].ToLowerInvariant();
                        if (key == "still") still = true;
                        else if (key == "hold") { hold = true; still = true; }
                    }
                    var go = PredatorProbe.Spawn("Moose", me, still, out var note);
                    if (go == null) { args.Context?.AddString("Vorehalla: failed — " + note); return; }
                    // Hold is called only when a MooseCharge component is present; without one the
                    // moose is just spawned frozen.
                    if (hold) go.GetComponent<MooseCharge>()?.Hold();
                    args.Context?.AddString("Vorehalla: Moose " + (hold ? "frozen mid-stance" :
                        still ? "frozen" : "spawned"));
                });

            new Terminal.ConsoleCommand(
                "vorehalla_moose_stop",
                "Vorehalla: freeze all nearby Moose. Argument go returns their movement",
                args =>
                {
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    // The charge switch on MooseCharge.Setup is set together with the freeze.
                    MooseCharge.Setup.Enabled = go;
                    int n = PredatorProbe.Stop<MooseStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Moose nearby" :
                        $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_moose_attack",
                ChargeHelp("Moose"),
                args =>
                {
                    // The same pair reading as vorehalla_deer_attack, applied to
                    // MooseCharge.Setup.
                    for (int i = 1; i + 1 < args.Length; i += 2)
                        if (Number(args, i + 1, out var v)) ReadCharge(args[i], v, MooseCharge.Setup);
                    args.Context?.AddString(TellCharge("Moose", MooseCharge.Setup));
                });

            new Terminal.ConsoleCommand(
                "vorehalla_moose_belly",
                BellyHelp("Moose"),
                args => BellyCommand<MooseStomach, MooseBelly>(args, MooseBelly.Setup, "Moose"));

            new Terminal.ConsoleCommand(
                "vorehalla_moose_bones",
                BonesHelp("Moose"),
                args => BonesCommand<MooseStomach, MooseBelly>(args, "Moose"));

            new Terminal.ConsoleCommand(
                "vorehalla_asksvin",
                "Vorehalla: spawn an Asksvin in front of you; still — frozen",
                args =>
                {
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // The Asksvin spawns from the prefab of the same name.
                    var go = PredatorProbe.Spawn("Asksvin", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Asksvin " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_asksvin_stop",
                "Vorehalla: freeze all nearby Asksvins. Argument go returns their movement",
                args =>
                {
                    // Switches creatures found by AsksvinStomach and reports how many.
                    bool go = args.Length > 1 && args[1].ToLowerInvariant() == "go";
                    int n = PredatorProbe.Stop<AsksvinStomach>(go);
                    args.Context?.AddString(n == 0 ? "Vorehalla: no Asksvins nearby" :
                        $"Vorehalla: {n} — {(go ? "moving and hunting again" : "frozen")}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_asksvin_belly",
                BellyHelp("Asksvin"),
                args => BellyCommand<AsksvinStomach, AsksvinBelly>(args, AsksvinBelly.Setup, "Asksvins"));

            new Terminal.ConsoleCommand(
                "vorehalla_asksvin_bones",
                BonesHelp("Asksvin"),
                args => BonesCommand<AsksvinStomach, AsksvinBelly>(args, "Asksvins"));

            new Terminal.ConsoleCommand(
                "vorehalla_fader",
                "Vorehalla: spawn Fader in front of you; still — frozen. Without a word, shows which animation it swallows with and at what share",
                args =>
                {
                    // The bite line prints before the player check, so it shows even without a
                    // world.
                    args.Context?.AddString("Vorehalla: Fader swallows with the animation '" +
                        (string.IsNullOrEmpty(FaderStomach.Bite) ? "NOT RECOGNIZED" : FaderStomach.Bite) + "' " +
                        $"in {FaderStomach.BiteChance * 100f:0}% of close-range hits");

                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    bool still = args.Length > 1 && args[1].ToLowerInvariant() == "still";
                    // The Fader spawns from the prefab of the same name.
                    var go = PredatorProbe.Spawn("Fader", me, still, out var note);
                    args.Context?.AddString(go != null ? "Vorehalla: Fader " + (still ? "frozen" : "spawned") : "Vorehalla: failed — " + note);
                });

            new Terminal.ConsoleCommand(
                "vorehalla_graves",
                "Vorehalla: where gravestones are standing and whether any are stuck in someone's stomach. The word here calls all airborne ones to you — to retrieve the lost ones",
                args =>
                {
                    // The gravestone list always prints; "here" then pulls the airborne ones to
                    // the player, and Fetch's count picks the reply.
                    bool here = args.Length > 1 && args[1].ToLowerInvariant() == "here";
                    foreach (var line in VoreStomachRoom.Tombs())
                    { args.Context?.AddString(line); VorehallaPlugin.Log.LogInfo("[gravestones] " + line); }

                    if (!here) return;
                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }
                    int pulled = VoreStomachRoom.Fetch(me.transform.position);
                    args.Context?.AddString(pulled == 0
                        ? "Vorehalla: no gravestones in the sky — nobody to call"
                        : $"Vorehalla: called to you: {pulled}");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_seeker_belly",
                BellyHelp("Seeker Soldier"),
                args => BellyCommand<SeekerStomach, SeekerBelly>(args, SeekerBelly.Setup, "Seeker Soldiers"));

            new Terminal.ConsoleCommand(
                "vorehalla_deepterror_taunt",
                "Vorehalla: Deep Terror's roar. No words — make the nearest one roar right now and show the numbers. Words: rise N — how long to surface, open N — how long to open its jaw, hold N — how long it holds, fall N — how long to go back down, head N — how many degrees it lifts its head, jaw N — how far it opens its jaw, lift N — how many meters it surfaces, on/off — whether to roar at all",
                args =>
                {
                    // roar is true only with no words at all: any word, even an unknown one, makes
                    // the command tune and report without roaring.
                    bool roar = args.Length <= 1;

                    for (int i = 1; i < args.Length; i++)
                    {
                        string key = args[i].ToLowerInvariant();
                        if (key == "on")  { SeaTaunt.Enabled = true;  continue; }
                        if (key == "off") { SeaTaunt.Enabled = false; continue; }
                        // on/off stand alone. A key needs a number, and only known keys skip it
                        // with i++, so after an unknown key its number is read as a key and
                        // ignored.
                        if (!Number(args, i + 1, out var n)) continue;

                        switch (key)
                        {
                            case "rise": SeaTaunt.Rise     = n; i++; break;
                            case "open": SeaTaunt.Open     = n; i++; break;
                            case "hold": SeaTaunt.Hold     = n; i++; break;
                            case "fall": SeaTaunt.Fall     = n; i++; break;
                            case "head": SeaTaunt.HeadLift = n; i++; break;
                            case "jaw":  SeaTaunt.JawDrop  = n; i++; break;
                            case "lift": SeaTaunt.Lift     = n; i++; break;
                        }
                    }

                    args.Context?.AddString("Vorehalla: roar " + (SeaTaunt.Enabled ? "on" : "OFF") +
                        " — " +
                        $"surface {SeaTaunt.Rise:0.##} s, open {SeaTaunt.Open:0.##} s, " +
                        $"holds {SeaTaunt.Hold:0.##} s, retreat {SeaTaunt.Fall:0.##} s; " +
                        $"head {SeaTaunt.HeadLift:0.#} and jaw {SeaTaunt.JawDrop:0.#} degrees, " +
                        $"lift by {SeaTaunt.Lift:0.##} m");

                    if (!roar) return;

                    var me = Player.m_localPlayer;
                    if (me == null) { args.Context?.AddString("Vorehalla: no player"); return; }

                    // Nearest SeaTaunt with no distance cap; the first one found wins a tie.
                    SeaTaunt target = null; float best = float.MaxValue;
                    foreach (var t in UnityEngine.Object.FindObjectsByType<SeaTaunt>(FindObjectsSortMode.None))
                    {
                        float d = Vector3.Distance(t.transform.position, me.transform.position);
                        if (d >= best) continue;
                        best = d; target = t;
                    }
                    if (target == null) { args.Context?.AddString("Vorehalla: nobody to roar — no Deep Terror nearby"); return; }

                    // Refuses when the record belongs to someone else or it's already
                    // roaring.
                    args.Context?.AddString(target.Force()
                        ? $"Vorehalla: roaring, {best:0.#} m away"
                        : $"Vorehalla: it's already roaring (or the record isn't its own), {best:0.#} m away");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_sea_spawns",
                "Vorehalla: Serpent, Bonemaw and Deep Terror spawn — entries in full. Words: chance N — Serpent's chance during a regular hour, storm N — the same at night and in storms, bonemaw N and bonemawstorm N — the same for Bonemaw, terror N and terrorstorm N — the same for Deep Terror, terrordepth N — how deep the water needs to be for it (a negative number), terrorgap N — how many meters to keep between Deep Terrors, time N — seconds between attempts during a regular hour, stormtime N — the same at night and in storms, denser N — how many times higher the cap per area is, rivals on/off — whether Serpent and Bonemaw share one spot in the area. No words — show only",
                args =>
                {
                    bool changed = false;
                    // The loop stops one word short of the end, so the last word is never read as
                    // a key. Each matched key reads the next word and skips it. Example: "chance 5
                    // rivals off" sets SerpentChance = 5 and Rivals = false.
                    for (int i = 1; i < args.Length - 1; i++)
                    {
                        string key = args[i].ToLowerInvariant();
                        // Numbers are stored as typed, with no clamping; "rivals" is on only for
                        // the word "on".
                        if (key == "chance"   && Number(args, i + 1, out var serpent)) { SeaSpawns.SerpentChance = serpent; i++; changed = true; }
                        else if (key == "storm"    && Number(args, i + 1, out var s)) { SeaSpawns.SerpentBonus  = s; i++; changed = true; }
                        else if (key == "bonemaw"  && Number(args, i + 1, out var b)) { SeaSpawns.BonemawChance = b; i++; changed = true; }
                        else if (key == "bonemawstorm" && Number(args, i + 1, out var bs)) { SeaSpawns.BonemawBonus = bs; i++; changed = true; }
                        else if (key == "terror"    && Number(args, i + 1, out var t)) { SeaSpawns.TerrorChance = t; i++; changed = true; }
                        else if (key == "terrorstorm" && Number(args, i + 1, out var ts)) { SeaSpawns.TerrorBonus   = ts; i++; changed = true; }
                        else if (key == "terrordepth" && Number(args, i + 1, out var td)) { SeaSpawns.TerrorDepth   = td; i++; changed = true; }
                        else if (key == "terrorgap"   && Number(args, i + 1, out var gap)) { SeaSpawns.TerrorDistance = gap; i++; changed = true; }
                        else if (key == "time"      && Number(args, i + 1, out var ti)) { SeaSpawns.BaseTime    = ti; i++; changed = true; }
                        else if (key == "stormtime" && Number(args, i + 1, out var st)) { SeaSpawns.BonusTime   = st; i++; changed = true; }
                        else if (key == "denser"    && Number(args, i + 1, out var d)) { SeaSpawns.Denser       = d; i++; changed = true; }
                        else if (key == "rivals")   { SeaSpawns.Rivals = args[i + 1].ToLowerInvariant() == "on"; i++; changed = true; }
                    }
                    // Refresh runs only when something was set.
                    if (changed) SeaSpawns.Refresh();

                    // TerrorDepth is kept negative and printed negated, so -20 shows as 20 m deep.
                    args.Context?.AddString(
                        $"Vorehalla: Serpent {SeaSpawns.SerpentChance:0.#}% normally and " +
                        $"{SeaSpawns.SerpentBonus:0.#}% at night or in storms; " +
                        $"Bonemaw {SeaSpawns.BonemawChance:0.#}% and " +
                        $"{SeaSpawns.BonemawBonus:0.#}%; " +
                        $"Deep Terror {SeaSpawns.TerrorChance:0.#}% and " +
                        $"{SeaSpawns.TerrorBonus:0.#}%, water from " +
                        $"{-SeaSpawns.TerrorDepth:0.#} m deep, " +
                        $"{SeaSpawns.TerrorDistance:0.#} m between its own; " +
                        $"an attempt every {SeaSpawns.BaseTime:0.#} s, " +
                        $"and during those hours — every {SeaSpawns.BonusTime:0.#} s; " +
                        $"cap higher by {SeaSpawns.Denser:0.##}x; " +
                        "the Serpent's and Bonemaw's spot " +
                        (SeaSpawns.Rivals ? "SHARED — where one is, the other can't be" : "separate for each") +
                        ", Deep Terror's is always its own");

                    int n = 0;
                    foreach (var entry in SeaSpawns.Attached)
                    {
                        string line = SeaSpawns.Describe(entry);
                        args.Context?.AddString("  " + line);
                        VorehallaPlugin.Log.LogInfo("[sea spawn] " + line);
                        n++;
                    }
                    if (n == 0) args.Context?.AddString("  no entries — spawn hasn't started yet");
                });

            new Terminal.ConsoleCommand(
                "vorehalla_texts",
                "Vorehalla: localization report; 'vorehalla_texts selftest' checks the parser",
                args =>
                {
                    // "selftest" is compared exactly, so "SelfTest" falls through to the report.
                    if (args.Length > 1 && args[1] == "selftest")
                    {
                        TextsSelftest(args);
                        return;
                    }

                    args.Context?.AddString($"Vorehalla texts: {TextTable.Count} keys, " +
                        "languages: " + string.Join(", ", TextTable.Languages.ToArray()));
                    args.Context?.AddString("  current language: " + L.Language);
                    // Every key is tried with TryGet in each language and each miss counted, so
                    // the work grows with keys times languages.
                    foreach (var lang in TextTable.Languages)
                    {
                        int missing = 0;
                        foreach (var key in TextTable.Keys)
                        {
                            if (!TextTable.TryGet(key, lang, out _)) missing++;
                        }
                        args.Context?.AddString($"  missing in {lang}: {missing}");
                    }
                    args.Context?.AddString(TextTable.LooseFiles.Count == 0
                        ? "  loose files: none"
                        : "  loose files: " + string.Join(", ", TextTable.LooseFiles.ToArray()));
                });

            // Logs the command names once, when registration finishes.
            VorehallaPlugin.Log.LogInfo(
                "Console commands: vorehalla_dump, vorehalla_prefabs, vorehalla_material, " +
                "vorehalla_room, vorehalla_sync, vorehalla_stomach, vorehalla_release_all, " +
                "vorehalla_rig, vorehalla_anim, vorehalla_belly, " +
                "vorehalla_vorekyrie, " +
                "vorehalla_vorekyrie_belly, vorehalla_vorekyrie_bones, vorehalla_vorekyrie_attack, " +
                "vorehalla_lox, " +
                "vorehalla_lox_belly, " +
                "vorehalla_lox_bones, " +
                "vorehalla_lox_stop, " +
                "vorehalla_bear, " +
                "vorehalla_bear_stop, " +
                "vorehalla_bear_belly, " +
                "vorehalla_bear_bones, " +
                "vorehalla_unbjorn, " +
                "vorehalla_unbjorn_stop, " +
                "vorehalla_unbjorn_belly, " +
                "vorehalla_unbjorn_bones, " +
                "vorehalla_deer, " +
                "vorehalla_deer_stop, " +
                "vorehalla_deer_attack, " +
                "vorehalla_deer_belly, " +
                "vorehalla_deer_spawns, " +
                "vorehalla_wolf, " +
                "vorehalla_wolf_stop, " +
                "vorehalla_wolf_belly, " +
                "vorehalla_wolf_bones, " +
                "vorehalla_eikthyr, " +
                "vorehalla_eikthyr_stop, " +
                "vorehalla_eikthyr_belly, " +
                "vorehalla_eikthyr_bones, " +
                "vorehalla_eikthyr_sit, " +
                "vorehalla_nearest_anim, " +
                "vorehalla_deer_bones, " +
                "vorehalla_troll, " +
                "vorehalla_troll_stop, " +
                "vorehalla_troll_grab, " +
                "vorehalla_troll_belly, " +
                "vorehalla_troll_bones, " +
                "vorehalla_troll_anim, " +
                "vorehalla_blob, " +
                "vorehalla_blob_stop, " +
                "vorehalla_blob_jump, " +
                "vorehalla_blob_swell, " +
                "vorehalla_colors, " +
                "vorehalla_fenring, " +
                "vorehalla_fenring_stop, " +
                "vorehalla_fenring_belly, " +
                "vorehalla_fenring_anim, " +
                "vorehalla_fenring_bite, " +
                "vorehalla_fenring_spawns, " +
                "vorehalla_geirrhafa, " +
                "vorehalla_geirrhafa_stop, " +
                "vorehalla_geirrhafa_belly, " +
                "vorehalla_geirrhafa_bones, " +
                "vorehalla_geirrhafa_anim, " +
                "vorehalla_creature, " +
                "vorehalla_creature_anim, " +
                "vorehalla_parts, " +
                "vorehalla_attacks, " +
                "vorehalla_attack, " +
                "vorehalla_bone, " +
                "vorehalla_skill, " +
                "vorehalla_gut, " +
                "vorehalla_reset, " +
                "vorehalla_bonemass, " +
                "vorehalla_bonemass_bones, " +
                "vorehalla_bonemass_spit, " +
                "vorehalla_moder, " +
                "vorehalla_moder_bones, " +
                "vorehalla_moder_bite, " +
                "vorehalla_queen, " +
                "vorehalla_queen_bones, " +
                "vorehalla_queen_bite, " +
                "vorehalla_brute, " +
                "vorehalla_tangr, " +
                "vorehalla_brute_stop, " +
                "vorehalla_brute_bite, " +
                "vorehalla_fallen, " +
                "vorehalla_fallen_stop, " +
                "vorehalla_fallen_belly, " +
                "vorehalla_fallen_bones, " +
                "vorehalla_brute_bones, " +
                "vorehalla_brute_belly, " +
                "vorehalla_brute_mirror, " +
                "vorehalla_brute_grab, " +
                "vorehalla_draugr, " +
                "vorehalla_draugr_stop, " +
                "vorehalla_draugr_belly, " +
                "vorehalla_draugr_bones, " +
                "vorehalla_draugr_grab, " +
                "vorehalla_cultist, " +
                "vorehalla_cultist_stop, " +
                "vorehalla_cultist_belly, " +
                "vorehalla_cultist_bones, " +
                "vorehalla_cultist_anim, " +
                "vorehalla_fenring_bones, " +
                "vorehalla_serpent, " +
                "vorehalla_serpent_bones, " +
                "vorehalla_bonemaw, " +
                "vorehalla_bonemaw_bones, " +
                "vorehalla_sea_spawns, " +
                "vorehalla_deepterror, " +
                "vorehalla_mistserpent, " +
                "vorehalla_mistserpent_bones, " +
                "vorehalla_mistserpent_belly, " +
                "vorehalla_seeker, " +
                "vorehalla_seeker_bones, " +
                "vorehalla_seeker_belly, " +
                "vorehalla_graves, " +
                "vorehalla_fader, " +
                "vorehalla_asksvin, " +
                "vorehalla_asksvin_stop, " +
                "vorehalla_asksvin_bones, " +
                "vorehalla_asksvin_belly, " +
                "vorehalla_moose, " +
                "vorehalla_moose_stop, " +
                "vorehalla_moose_bones, " +
                "vorehalla_moose_attack, " +
                "vorehalla_moose_belly, " +
                "vorehalla_trollfrost, " +
                "vorehalla_trollfrost_bones, " +
                "vorehalla_trollfrost_grab, " +
                "vorehalla_vorekyrie_pose, " +
                "vorehalla_vorekyrie_stop, " +
                "vorehalla_vorekyrie_stomach, " +
                "vorehalla_vorekyrie_trim, " +
                "vorehalla_vorekyrie_cut, " +
                "vorehalla_vorekyrie_paint, " +
                "vorehalla_vorekyrie_spawns.");
        }
    }
}
