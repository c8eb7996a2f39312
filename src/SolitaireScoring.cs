using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// How a Solitaire game is scored.
    /// </summary>
    public enum SolitaireScoring
    {
        /// <summary>
        /// Standard is zero, so an unset scoring field means Standard scoring.
        /// </summary>
        Standard,
        Vegas
    }
}
