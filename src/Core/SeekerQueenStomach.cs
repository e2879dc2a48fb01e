/*
 * Defines the Seeker Queen's stomach: she swallows with her bite, takes prey of any volume with no
 * limit on count or load, and has a wide, gold-tinted room with green water. Prepare changes her
 * bite weapon's shared data on the prefab, so the AI may choose the bite at any health. Choose
 * favours that bite with SwallowChance.
 */
namespace Vorehalla.Core
{
    /// <summary>
    /// The Seeker Queen's stomach: she swallows with her bite.
    /// </summary>
    internal sealed class SeekerQueenStomach : PredatorStomach
    {
        public override string Title => "The Queen";

        public override bool Female => true;

        /// The bite attack's animation.
        public const string BiteAnimation = "attack_bite";

        public override string SwallowAnimation => BiteAnimation;

        public override Character.Faction? Faction => null;

        /// <summary>
        /// One third.
        /// </summary>
        public override float SecondsPerHealthPoint => 0.33333334f;

        /// <summary>
        /// Every volume fits, and both limits below are unbounded.
        /// </summary>
        public override bool Fits(float volume) => true;

        public override float MaxPrey => float.MaxValue;

        public override float MaxLoad => float.MaxValue;

        public override float EscapeShare => 0.05f;

        public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
        {
            Turn = 90f,
            Radius = 2f,
            Stretch = 1.5f,
            WaterLevel = -0.35f,
            Tint = new UnityEngine.Color(0.85f, 0.72f, 0.2f, 1f),
            WaterTint = new UnityEngine.Color(0.3f, 0.95f, 0.4f, 1f),
            WaterDepth = 0.5f,
            Ambient = new UnityEngine.Color(0.55f, 0.45f, 0.08f, 1f),
            Sun = new UnityEngine.Color(0.35f, 0.28f, 0.08f, 1f),
            LightColor = new UnityEngine.Color(1f, 0.88f, 0.5f),
        };
        
        public override void Prepare(UnityEngine.GameObject prefab, ZNetScene scene)
        {
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            // Without default items there is no bite to change; this only warns.
            if (humanoid == null || humanoid.m_defaultItems == null)
            {
                VorehallaPlugin.Log.LogWarning("The Queen: no weapons found — bite threshold not lifted.");
                return;
            }

            // The bite has a health threshold in the AI's pick; lift it so it can be used at any health.
            foreach (UnityEngine.GameObject item in humanoid.m_defaultItems)
            {
                ItemDrop.ItemData.SharedData weapon = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                // Only the first weapon whose attack uses the bite animation is considered; the
                // method returns after it.
                if (weapon?.m_attack == null || weapon.m_attack.m_attackAnimation != BiteAnimation)
                {
                    continue;
                }
                // Already 1, meaning 100% health: nothing to lift, and nothing is logged.
                if (weapon.m_aiMaxHealthPercentage >= 1f)
                {
                    return;
                }

                VorehallaPlugin.Log.LogInfo("The Queen: bite threshold lifted — was "
                    + weapon.m_aiMaxHealthPercentage.ToString("P0") + " health, now any.");
                // The change is made on shared item data taken from the prefab.
                weapon.m_aiMaxHealthPercentage = 1f;
                return;
            }

            // Reached only when no default item uses the bite animation.
            VorehallaPlugin.Log.LogWarning("The Queen: bite '" + BiteAnimation
                + "' not found in her weapons — threshold not lifted.");
        }

        /// <summary>Favours her bite with the chance below.</summary>
        public static void Choose(Humanoid who) => AttackFavour.Prefer(who, BiteAnimation, SwallowChance);

        /// The chance her bite is preferred.
        public static float SwallowChance = 0.5f;
    }
} 
