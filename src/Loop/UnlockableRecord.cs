using UnityEngine;

namespace LethalZero.Loop;

/// <summary>
/// An unlockable (furniture, suit, upgrade) as the checkpoint saw it: whether it was bought,
/// whether it sat in storage, and where it was placed if it had been moved.
/// </summary>
internal sealed class UnlockableRecord
{
    internal bool Unlocked;
    internal bool InStorage;
    /// <summary>
    /// Position and Rotation are only where the piece stands when Moved is set; otherwise it
    /// stands at its default place.
    /// </summary>
    internal bool Moved;
    internal Vector3 Position;
    internal Vector3 Rotation;
}
