using HarmonyLib;
using Vorehalla.Core;

namespace Vorehalla.Patches
{
    // Every damage goes through Character.Damage. This prefix lets predator bites be intercepted,
    // disarms Vorekyrie hits, cancels damage during a transfer and logs hits on the player while a
    // pounce is under way or the player is in a stomach.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_Trace
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return true;
            // Intercept decides first. When it claims the hit, its own answer is returned
            // unchanged (true lets the game's Damage run, false skips it), and nothing below runs,
            // not even the disarm check.
            if (PredatorBite.Intercept(__instance, hit, out var trueFired)) return trueFired;
            // A Vorekyrie's own hit never reaches anyone, unless its claw is dealing it.
            var attacker = hit.GetAttacker();
            // A VorekyrieStomach on the attacker marks it as a Vorekyrie. Its hits are dropped
            // unless VorekyrieClaw.Dealing is set, which lets the claw's own strike through.
            if (attacker != null && attacker.GetComponent<VorekyrieStomach>() != null
                && !VorekyrieClaw.Dealing)
            {
                VorehallaPlugin.Trace("[damage] Vorekyrie attack disarmed");
                return false;
            }
            // Only hits on the local player are cancelled or logged. Hits on other characters go
            // to the game as they are.
            if (__instance != Player.m_localPlayer) return true;
            // Returning false skips Character.Damage entirely, so no hit lands on the local player
            // while Immune holds.
            if (VorekyrieSwallow.Immune)
            {
                VorehallaPlugin.Trace(string.Format("[damage] cancelled during transfer: {0:0.#}, type {1}",
                    hit.GetTotalDamage(), hit.m_hitType));
                return false;
            }
            bool busy = VorekyrieSwallow.AnyBusy;
            bool inside = VoreStomachRoom.IsInside(__instance.transform.position);
            // Outside a pounce and outside the stomach room nothing is logged. The method returns
            // true on every path past here, so the logging never changes the damage.
            if (!busy && !inside) return true;
            var p = hit.m_damage;
            VorehallaPlugin.Log.LogWarning(
                string.Format("[damage] {0:0.#} to player ({1:0.#} hp) — ", hit.GetTotalDamage(), __instance.GetHealth()) +
                string.Format("type {0}, from '{1}', ", hit.m_hitType, attacker != null ? attacker.name : "nobody") +
                string.Format("point {0}, force {1:0.#}; ", hit.m_point, hit.m_pushForce) +
                string.Format("damage: blunt {0:0.#} pierce {1:0.#} ", p.m_blunt, p.m_pierce) +
                string.Format("slash {0:0.#} fire {1:0.#} ", p.m_slash, p.m_fire) +
                string.Format("chop {0:0.#} spirit {1:0.#} ", p.m_chop, p.m_spirit) +
                string.Format("frost {0:0.#} poison {1:0.#} ", p.m_frost, p.m_poison) +
                string.Format("lightning {0:0.#}; ", p.m_lightning) +
                "pounce " + (busy ? "ongoing" : "no") + ", in stomach " + (inside ? "yes" : "no") + "; " +
                string.Format("player at {0:0.#}, ", __instance.transform.position.y) +
                string.Format("fall altitude bar {0:0.#}, ", __instance.m_maxAirAltitude) +
                string.Format("grounded {0}, liquid level {1:0.#}", __instance.IsOnGround(), __instance.GetLiquidLevel()));
            return true;
        }
    }
}
