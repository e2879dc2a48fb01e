/*
 * Gives the cultist its belly settings by handing one static BellyTuning to the CreatureBelly base
 * through the Title and Set overrides.
 */
using UnityEngine;
using Vorehalla.Core;

namespace Vorehalla.Dev
{
    internal sealed class CultistBelly : CreatureBelly
    {
        private const float Smaller = 0.77f;

        /// <summary>
        /// Static and readonly, so Set returns this same object for every cultist. Skip is one
        /// comma-separated string of bone names, spelled exactly as written here, including the
        /// lower-case "midleg" names.
        /// </summary>
        public static readonly BellyTuning Setup = new BellyTuning
        {
            Anchor = "Spine1",
            Second = "Hips",
            Third  = "Spine",

            AnchorShare = 0.5f, SecondShare = 0f, ThirdShare = 0.7f,

            Sag       = BellyTuning.Slope(30),
            SecondSag = 0f,
            ThirdSag  = BellyTuning.Slope(60),
            UpperSag  = 0f,
            EndTaper  = 0.5f,

            Pose = "upright",
            Ball = 1f,
            Pitch = 30f,

            Growth = 3f,

            BulgeScale = 0.4f,

            Region = 1.155f, Back = -0.1155f,

            Skip = "Hips, Tail1, Tail2, Tail3, Tail4, " +
                   "RightUpLeg, Rightmidleg, RightLowLeg, RightFoot, RightToeBase, " +
                   "LeftUpLeg, Leftmidleg, LeftLowLeg, LeftFoot, LeftToeBase",
        };

        protected override string Title => "Cultist";
        protected override BellyTuning Set => Setup;
    }
}
