namespace Vorehalla.Core;

/// <summary>A moment of a move that every peer plays; sent as an int.</summary>
internal enum VoreCue
{
    BruteCatch,
    DeerStomp,
    DeerNod,
    MooseStomp,
    MooseNod,
    EikthyrSit,
    KyrieClaw,
    SeaTaunt,
}
