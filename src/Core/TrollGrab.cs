namespace Vorehalla.Core
{
    /// <summary>
    /// The Trolls' grab, with the default tuning.
    /// </summary>
    internal sealed class TrollGrab : GrabAttack
    {
        /// <summary>
        /// Shared with TrollStomach, which reads its Animation.
        /// </summary>
        public static readonly GrabTuning Setup = new GrabTuning();

        protected override GrabTuning Set => Setup;

        protected override string Title => "Troll";
    }
}
