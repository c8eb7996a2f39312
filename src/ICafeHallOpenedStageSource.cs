using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// The hall stage the cafe world lays its tables out for. The opened stage trails the current
    /// one while an opening plays, so tables of a room appear only once it has opened.
    /// </summary>
    public interface ICafeHallOpenedStageSource
    {
        /// <summary>
        /// Raised whenever the opened stage changes.
        /// </summary>
        event Action OpenedStageChanged;

        /// <summary>
        /// True while the change being raised comes from live play rather than a load or snap.
        /// </summary>
        bool IsOpenedStageChangeLive { get; }

        /// <summary>
        /// Hall seats of the opened stage.
        /// </summary>
        int OpenedHallSeats { get; }
    }
}
