using System;

namespace Vorehalla.Core;

/// <summary>What a creature is busy with, one bit each, so that other peers see it too.</summary>
[Flags]
internal enum VoreState
{
    Holding = 1,
    Aiming = 2,
    Diving = 4,
    Hunting = 8,
    Stalking = 16,
}
