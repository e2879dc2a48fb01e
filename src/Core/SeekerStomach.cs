namespace Vorehalla.Core
{
    /// <summary>
    /// The Seeker soldiers' stomach.
    /// </summary>
    internal sealed class SeekerStomach : PredatorStomach
    {
        public const string BiteAnimation = "attack_bite";
        public const string RamAnimation = "attack_ram";

        public override string Title => "Seeker Soldier";

        public override string SwallowAnimation => BiteAnimation;

        public override float SecondsPerHealthPoint => 0.5f;

        public override float MaxPrey => 6f;

        /// <summary>
        /// The bound is inclusive: a volume of 6 fits, 6.1 does not.
        /// </summary>
        public override bool Fits(float volume) => volume <= MaxPrey;

        public override System.Type BellyKind => typeof(Vorehalla.Dev.SeekerBelly);

        /// Their own kind: Seekers, broods and the Queen.
        public override bool Friendly(Character other)
        {
            if (other == null)
            {
                return false;
            }

            // Compared by prefab name, so any instance of these prefabs counts as friendly.
            string prefab = Utils.GetPrefabName(other.gameObject);
            return prefab == "Seeker" || prefab == "SeekerBrood" || prefab == "SeekerQueen";
        }
        public override VoreStomachRoom.Style Style => new VoreStomachRoom.Style
        {
            Turn = 30f,
            Tint = new UnityEngine.Color(0.85f, 0.72f, 0.2f, 1f),
            WaterTint = new UnityEngine.Color(0.3f, 0.95f, 0.4f, 1f),
            WaterDepth = 0.5f,
            Ambient = new UnityEngine.Color(0.55f, 0.45f, 0.08f, 1f),
            Sun = new UnityEngine.Color(0.35f, 0.28f, 0.08f, 1f),
            LightColor = new UnityEngine.Color(1f, 0.88f, 0.5f),
        };

        /// <summary>Picks between the bite and the ram, the bite with the chance below.</summary>
        public static void Choose(Humanoid who) => AttackFavour.Toss(who, BiteAnimation, RamAnimation, SwallowChance);

        /// The chance the bite is picked over the ram.
        public static float SwallowChance = 0.75f;
    }
}
