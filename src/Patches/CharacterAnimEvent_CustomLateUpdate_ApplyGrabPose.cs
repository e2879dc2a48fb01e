/*
 * Postfix on CharacterAnimEvent.CustomLateUpdate that, each late update, looks up the mod's pose
 * and move components on the event's character and ticks the ones present, in the order listed
 * here. Each component is looked up and null-checked on its own, so a character can carry any mix
 * of them.
 */
using HarmonyLib;
using Vorehalla.Core;
using Vorehalla.Dev;

namespace Vorehalla.Patches
{
    // Runs after the character's animation has been evaluated, so the corrective poses
    // are the last word on the bones.
    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomLateUpdate))]
    internal static class CharacterAnimEvent_CustomLateUpdate_ApplyGrabPose
    {
        private static void Postfix(CharacterAnimEvent __instance, float deltaTime)
        {
            var character = __instance.m_character;
            // An animation event with no character has nothing to pose, so the frame is left to
            // vanilla.
            if (character == null) return;
            var grab = character.GetComponent<VoreGrabAnimation>();
            // The grab animation is the only one gated on a state (Playing), and only the grab,
            // belly, belly stroke and posture ticks receive deltaTime.
            if (grab != null && grab.Playing) grab.Tick(deltaTime);
            var belly = character.GetComponent<VoreBelly>();
            if (belly != null) belly.Tick(deltaTime);
            var stroke = character.GetComponent<VoreBellyStroke>();
            if (stroke != null) stroke.Tick(deltaTime);
            var pose = character.GetComponent<VorekyriePose>();
            if (pose != null) pose.Tick();
            var posture = character.GetComponent<VorekyriePosture>();
            if (posture != null) posture.Tick(deltaTime);
            var charge = character.GetComponent<ChargeAttack>();
            if (charge != null) charge.Tick();
            var sit = character.GetComponent<EikthyrSit>();
            if (sit != null) sit.Tick();
            var swing = character.GetComponent<EikthyrSwing>();
            if (swing != null) swing.Tick();
            var grip = character.GetComponent<GrabAttack>();
            if (grip != null) grip.Tick();
            var claw = character.GetComponent<VorekyrieClaw>();
            if (claw != null) claw.Tick();
            var mirror = character.GetComponent<BruteMirror>();
            if (mirror != null) mirror.Tick();
            var bruteGrab = character.GetComponent<BruteGrab>();
            if (bruteGrab != null) bruteGrab.Tick();
            var spit = character.GetComponent<BonemassSpit>();
            if (spit != null) spit.Tick();
        }
    }
}
