namespace Vorehalla.Core
{
    /// <summary>
    /// The Gammeltroll's grab: the Trolls' own with its own animation, punch and carry.
    /// </summary>
    internal sealed class TrollFrostGrab : GrabAttack
    {
        /// <summary>
        /// One shared instance: changes reach every Gammeltroll grab and
        /// TrollFrostStomach.SwallowAnimation.
        /// </summary>
        public static readonly GrabTuning Setup = new GrabTuning
        {
            Animation = "swing_l",
            Punch = "Attack Backhand L",
            Donor = "Troll",
            CarryRange = 24f,
            CarryAlong = 1.375f,
            CarryUp = 0.9f,
            SwallowCarried = true,
        };

        protected override GrabTuning Set => Setup;

        protected override string Title => "Gammeltroll";
    }
}
