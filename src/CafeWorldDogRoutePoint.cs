/*
 * Serializable inspector entry for the dog's route: a scene Transform to visit and whether the dog
 * may end a walk sleeping there.
 */
using System;
using UnityEngine;

namespace InternetCafeIdle
{
    [Serializable]
    public sealed class CafeWorldDogRoutePoint
    {
        [SerializeField]
        [Tooltip("Ordered CafeWorld point visited by the dog.")]
        Transform point;

        [SerializeField]
        [Tooltip("Allows the dog to finish a walk and sleep at this point.")]
        bool canSleepHere;

        public Transform Point => point;

        public bool CanSleepHere => canSleepHere;
    }
}
