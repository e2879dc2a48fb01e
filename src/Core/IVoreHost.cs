namespace Vorehalla.Core;

/// <summary>Whatever holds a swallowed player: a predator's stomach or a player's.</summary>
internal interface IVoreHost
{
    string Title { get; }
    bool Female { get; }
    VoreStomachRoom.Style Style { get; }
    int Count { get; }
    bool Digests { get; }
    float SecondsPerHealthPoint { get; }

    /// <summary>The share of the holder's health below which the prey breaks out.</summary>
    float EscapeShare { get; }

    bool Take(Character who);
    bool Holds(Character who);
    bool PoisonDue(ref float next);
    void Afflict(Character victim, bool dose);
}
