namespace Vorehalla.Core;

/// <summary>A move that can play a cue sent by the owner of its creature.</summary>
internal interface IVoreShown
{
    /// <summary>
    /// Whether this move has something to play for this cue.
    /// </summary>
    bool Knows(VoreCue cue);
    void Show(VoreCue cue, Character prey);
}
