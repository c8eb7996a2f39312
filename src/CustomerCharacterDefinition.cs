using UnityEngine;

namespace InternetCafeIdle
{
    /// <summary>
    /// CafeWorld customer character: directional walk cycles, a seated idle
    /// cycle, and the metrics the presenter needs to spawn and depth-sort the
    /// actor.
    /// </summary>
    [CreateAssetMenu(fileName = "SO_CustomerCharacter", menuName = "Internet Cafe Idle/Cafe World/Customer Character", order = 103)]
    public sealed class CustomerCharacterDefinition : ScriptableObject
    {
        [Header("Walk Frames")]
        [SerializeField]
        [Tooltip("Frames used when the CafeWorld customer walks toward the camera.")]
        private Sprite[] walkFrontFrames;

        [SerializeField]
        [Tooltip("Frames used when the CafeWorld customer walks away from the camera.")]
        private Sprite[] walkBackFrames;

        [SerializeField]
        [Tooltip("Frames used when the CafeWorld customer walks left.")]
        private Sprite[] walkLeftFrames;

        [SerializeField]
        [Tooltip("Frames used when the CafeWorld customer walks right.")]
        private Sprite[] walkRightFrames;

        [Header("Seat Frames")]
        [SerializeField]
        [Tooltip("Frames looped while the CafeWorld customer is seated at a PC.")]
        private Sprite[] sitFrames;

        [SerializeField]
        [Tooltip("Optional front-facing frames looped while the CafeWorld customer is seated at a back-layout PC. Falls back to the regular seat frames when empty.")]
        private Sprite[] frontSitFrames;

        [Header("Looks")]
        [SerializeField]
        [Tooltip("Other complete customer looks. This definition is always one of the looks; each customer keeps one look for its whole visit, chosen from its customer id. Only read on the definition assigned to the CafeWorld view. Leave empty for a single look.")]
        private CustomerCharacterDefinition[] alternateLooks;

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Sprite animation frames per second.")]
        private float framesPerSecond = 6f;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Local scale applied to spawned CafeWorld customer actors.")]
        private float actorScale = 1f;

        [Header("Depth")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Sprite pixels from the walk sprite's pivot down to the soles. Walking customers are depth-sorted by their feet (position Y minus this offset, converted with the sprite's pixels per unit and the actor scale), so they pass in front of or behind chairs and desks where their feet are.")]
        private float feetOffsetPixels = 17f;

        public Sprite[] WalkFrontFrames
        {
            get { return walkFrontFrames; }
        }

        public Sprite[] WalkBackFrames
        {
            get { return walkBackFrames; }
        }

        public Sprite[] WalkLeftFrames
        {
            get { return walkLeftFrames; }
        }

        public Sprite[] WalkRightFrames
        {
            get { return walkRightFrames; }
        }

        public Sprite[] SitFrames
        {
            get { return sitFrames; }
        }

        public Sprite[] FrontSitFrames
        {
            get { return frontSitFrames; }
        }

        public float FramesPerSecond
        {
            // [Min] only constrains edits made in the inspector, so each getter here clamps the
            // serialized value again before it is read.
            get { return framesPerSecond < 0.1f ? 0.1f : framesPerSecond; }
        }

        public float ActorScale
        {
            get { return actorScale < 0.01f ? 0.01f : actorScale; }
        }

        public float FeetOffsetPixels
        {
            get { return feetOffsetPixels < 0f ? 0f : feetOffsetPixels; }
        }

        /// <summary>
        /// Depth anchor relative to the actor pivot: how far below the pivot the
        /// walking sprite's soles sit, in world units. Depth is sorted by
        /// position.y minus this, so a customer whose feet are below a chair
        /// sprite's feet line draws in front of the chair.
        /// </summary>
        public float GetFeetOffsetUnits()
        {
            // The offset is measured in walk-sprite pixels, so the first non-null front walk frame
            // supplies pixels per unit. If there is none, any other frame is used, trying seat
            // frames first.
            Sprite referenceSprite = GetFirstSprite(walkFrontFrames);
            if (referenceSprite == null)
            {
                referenceSprite = GetFallbackSprite();
            }

            // Returns 0 when no sprite exists or pixels per unit is not positive, which avoids a
            // division by zero. Example: 17 px on a 32 ppu sprite gives 0.53125 units.
            if (referenceSprite != null && referenceSprite.pixelsPerUnit > 0f)
            {
                return FeetOffsetPixels / referenceSprite.pixelsPerUnit;
            }

            return 0f;
        }

        /// <summary>
        /// Picks the walk frame set matching the travel direction: more
        /// horizontal than vertical means side view.
        /// </summary>
        public Sprite[] GetWalkFrames(Vector2 direction)
        {
            // Ties, including a zero vector, choose a vertical set. (1, 1) gives back frames, and
            // (0, 0) gives front frames because y is not above 0.
            if (Mathf.Abs(direction.x) > Mathf.Abs(direction.y))
            {
                return direction.x < 0f ? walkLeftFrames : walkRightFrames;
            }

            return direction.y > 0f ? walkBackFrames : walkFrontFrames;
        }

        public Sprite[] GetSitFrames(bool useFrontFacing)
        {
            // Front-facing seat frames are used only if the array holds at least one non-null
            // sprite. An empty or all-null array falls back to sitFrames.
            if (useFrontFacing && GetFirstSprite(frontSitFrames) != null)
            {
                return frontSitFrames;
            }

            return sitFrames;
        }

        /// <summary>
        /// Picks the look a customer keeps for its visit: this definition or
        /// one of the assigned alternate looks, chosen from the customer id.
        /// </summary>
        public CustomerCharacterDefinition GetLook(int customerId)
        {
            // The count covers this definition plus the non-null alternates only, so unassigned
            // slots never take a share of customers.
            int lookCount = 1;
            for (int i = 0; alternateLooks != null && i < alternateLooks.Length; i++)
            {
                if (alternateLooks[i] != null)
                {
                    lookCount++;
                }
            }

            // The sum is done in long so ids near int.MaxValue cannot overflow. The second
            // modulo keeps negative ids in range. Example with 2 looks: id 1 gives 1 % 2 = 1, and
            // id -1 gives (-1 % 2 + 2) % 2 = 1.
            int lookIndex = (int)(((long)customerId % lookCount + lookCount) % lookCount);
            // Index 0 is this definition. When alternateLooks is null the count stays 1, so the
            // index is always 0 and the loop below never reads the null array.
            if (lookIndex == 0)
            {
                return this;
            }

            for (int i = 0; i < alternateLooks.Length; i++)
            {
                if (alternateLooks[i] == null)
                {
                    continue;
                }

                // Only non-null entries consume the index, so index k returns the k-th assigned
                // alternate.
                lookIndex--;
                if (lookIndex == 0)
                {
                    return alternateLooks[i];
                }
            }

            return this;
        }

        public Sprite GetFallbackSprite()
        {
            // Lookup order is sit, front, back, left, then right. The result is null only when
            // every frame set is null, empty or all-null.
            Sprite sitSprite = GetFirstSprite(sitFrames);
            if (sitSprite != null)
            {
                return sitSprite;
            }

            Sprite walkFrontSprite = GetFirstSprite(walkFrontFrames);
            if (walkFrontSprite != null)
            {
                return walkFrontSprite;
            }

            Sprite walkBackSprite = GetFirstSprite(walkBackFrames);
            if (walkBackSprite != null)
            {
                return walkBackSprite;
            }

            Sprite walkLeftSprite = GetFirstSprite(walkLeftFrames);
            if (walkLeftSprite != null)
            {
                return walkLeftSprite;
            }

            return GetFirstSprite(walkRightFrames);
        }

        /// <summary>
        /// Skips null slots. Returns null for a null array, an empty array or an all-null array.
        /// </summary>
        private static Sprite GetFirstSprite(Sprite[] frames)
        {
            if (frames == null)
            {
                return null;
            }

            for (int i = 0; i < frames.Length; i++)
            {
                if (frames[i] != null)
                {
                    return frames[i];
                }
            }

            return null;
        }
    }
}
