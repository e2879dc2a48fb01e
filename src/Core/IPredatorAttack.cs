namespace Vorehalla.Core;

/// <summary>Marks a predator's own attack: off while the predator is itself swallowed.</summary>
internal interface IPredatorAttack
{
}
