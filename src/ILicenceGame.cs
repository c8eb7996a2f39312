using System;

namespace InternetCafeIdle
{
    /// <summary>
    /// A licence game opened by LicenceGameHost. Each game view implements it; the host pauses and
    /// resumes it with the panel, routes Escape to it first and closes it.
    /// </summary>
    public interface ILicenceGame
    {
        /// <summary>Raised once when an open game closes.</summary>
        event Action Closed;

        /// <summary>True while the game takes the keyboard from the café.</summary>
        bool WantsKeyboard { get; }

        /// <summary>Returns true when the game used the Escape press.</summary>
        bool TryHandleEscape();

        void Pause();

        void Resume();

        void Close();
    }
}
