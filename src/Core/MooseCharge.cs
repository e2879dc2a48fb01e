namespace Vorehalla.Core
{
    // The moose's charge; the base attack does the work, this supplies the tuning and cues.
    internal sealed class MooseCharge : ChargeAttack
    {
        /// <summary>
        /// This one instance is returned by Set for every moose, so changing a field here changes
        /// every moose charge.
        /// </summary>
        public static readonly ChargeTuning Setup = new ChargeTuning
        {
            HoldsAI = false,
            Chance = 0.7f,
            MissedWait = 3f,
            Reach = 3.6f,
            // Foreleg bones.
            Hoof = new[] { "DEF-upper_arm.L", "DEF-forearm.L", "DEF-forefoot.L" },
            // Neck and head bones.
            Neck = new[] { "DEF-neck.001", "DEF-neck.004", "DEF-head" },
        };

        protected override ChargeTuning Set => Setup;
        protected override string Title => "Moose";
        protected override VoreCue StompCue => VoreCue.MooseStomp;
        protected override VoreCue NodCue => VoreCue.MooseNod;
    }
}
