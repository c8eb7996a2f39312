using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// Resolves intro tutorial targets that only exist at runtime (store cards, desks, buttons)
    /// to the RectTransform the tutorial indicator points at.
    /// </summary>
    public interface IIntroTutorialRuntimeTargetProvider
    {
        bool TryGetIntroTutorialRuntimeTarget(IntroTutorialRuntimeTargetId targetId, out RectTransform target);
    }
}
