namespace Vorehalla.Core;

/// <summary>A player's part in a paired belly stroke; sent as an int.</summary>
internal enum VoreStrokeRole
{
    None = 0,
    Giver,
    Carrier,
}
