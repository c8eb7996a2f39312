/*
 * Hangs a poster for each owned licence on the cafe wall, reusing poster art already in the scene.
 * A scene-load hook adds the board to the object carrying a CafeWorldView. On enable it collects
 * the poster sprites and hides the scene's own copies. Every quarter second of unscaled time,
 * Refresh computes a signature from hall seats, debug fill and unlock state. Only when that
 * signature changes does it hide everything and place unlocked sources into slots in list order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace InternetCafeIdle
{
	// One licence key's poster art and the rule that unlocks it.
	public sealed class CafeWallPosterSource
	{
		/// <summary>
		/// Only reached through IsUnlocked, which screens out a null context first.
		/// </summary>
		private readonly Func<InternetCafeGameContext, bool> isUnlocked;

		private CafeWallPosterSource(string id, string artName, Func<InternetCafeGameContext, bool> isUnlocked)
		{
			Id = id;
			ArtName = artName;
			this.isUnlocked = isUnlocked;
		}

		public string Id { get; }

		// The scene texture name this source reuses, which the board finds and hides
		// wherever the scene carries it.
		public string ArtName { get; }

		public bool IsUnlocked(InternetCafeGameContext context)
		{
			return context != null && isUnlocked(context);
		}

		// Unlocked by owning the licence, regardless of which edition the player
		// actually holds.
		public static CafeWallPosterSource Licence(string licenceKey, string artName)
		{
			// A context with no licence store counts as locked.
			return new CafeWallPosterSource(
				"licence:" + licenceKey,
				artName,
				context => context.Licences != null && context.Licences.GetOwnedEdition(licenceKey) > 0);
		}
	}

	[DisallowMultipleComponent]
	public sealed class CafeWallPosterBoard : MonoBehaviour
	{
		/// <summary>
		/// LAN slots need the stage to report at least 30 seats; hall slots need only the starting
		/// 15.
		/// </summary>
		private const int HallSeats = 15;
		private const int LanSeats = 30;

		private const float HallLine = 9.2f;
		private const float LanLine = 10.7f;
		private const float PosterHeight = 1.3f;

		private const float RefreshSeconds = 0.25f;

		/// <summary>
		/// Order sets priority: the nth unlocked source takes the nth slot, and its index picks its
		/// entry in posterRenderers.
		/// </summary>
		public static readonly IReadOnlyList<CafeWallPosterSource> Sources = new[]
		{
			CafeWallPosterSource.Licence("CALDARA", "poster_dunk"),
			CafeWallPosterSource.Licence("FATALFIGHT", "poster_fatal"),
			CafeWallPosterSource.Licence("GLXY", "poster_glxy"),
			CafeWallPosterSource.Licence("CORE", "poster_core"),
			CafeWallPosterSource.Licence("FLAW", "poster_flaw"),
			CafeWallPosterSource.Licence("HELL", "poster_hell"),
			CafeWallPosterSource.Licence("KINGS", "poster_kings"),
			CafeWallPosterSource.Licence("RPM", "poster_rpm"),
			CafeWallPosterSource.Licence("LIGA98", "poster_liga"),
			CafeWallPosterSource.Licence("PARTWAY", "poster_partway")
		};

		public readonly struct Slot
		{
			public Slot(float x, float y, int minHallSeats)
			{
				X = x;
				Y = y;
				MinHallSeats = minHallSeats;
			}

			public float X { get; }
			public float Y { get; }
			public int MinHallSeats { get; }
		}

		/// <summary>
		/// Filled strictly in this order, so the seven hall slots take the first seven unlocked
		/// posters and the six LAN slots take the rest.
		/// </summary>
		public static readonly IReadOnlyList<Slot> Slots = new[]
		{
			new Slot(-2f,   HallLine, HallSeats),
			new Slot(2f,    HallLine, HallSeats),
			new Slot(-3.7f, HallLine, HallSeats),
			new Slot(3.7f,  HallLine, HallSeats),
			new Slot(-5.4f, HallLine, HallSeats),
			new Slot(5.4f,  HallLine, HallSeats),
			new Slot(7.1f,  HallLine, HallSeats),
			new Slot(11.1f, LanLine,  LanSeats),
			new Slot(12.8f, LanLine,  LanSeats),
			new Slot(14.5f, LanLine,  LanSeats),
			new Slot(22.7f, LanLine,  LanSeats),
			new Slot(24.4f, LanLine,  LanSeats),
			new Slot(26.1f, LanLine,  LanSeats)
		};

		private readonly Dictionary<string, Sprite> artSprites = new Dictionary<string, Sprite>();
		private readonly List<SpriteRenderer> legacyRenderers = new List<SpriteRenderer>();

		// Indexed by source: a renderer stays with its source and is hidden when the
		// poster is not placed.
		private readonly SpriteRenderer[] posterRenderers = new SpriteRenderer[Sources.Count];
		/// <summary>
		/// int.MinValue means no wall has been built yet, and it is written back wherever a rebuild
		/// must be forced.
		/// </summary>
		private int lastSignature = int.MinValue;

		// Additional renderers for debug duplicates only, destroyed on every rehang.
		private readonly List<SpriteRenderer> debugRenderers = new List<SpriteRenderer>();

		private CafeWorldView cafeWorld;
		private CafeHallStageView hallStageView;
		/// <summary>
		/// The first scene poster renderer found, replaced by any showing poster_glxy; new
		/// renderers copy its look.
		/// </summary>
		private SpriteRenderer styleSource;

		// The parent the scene put the posters under.
		private Transform hallWallParent;
		private float refreshTimer;
		private bool debugFillAll;
		private bool artResolved;
		private bool warnedMissingArt;
		private bool warnedTooFewSlots;

		public int ShownPosterCount
		{
			get
			{
				var count = 0;
				for (var i = 0; i < posterRenderers.Length; i++)
				{
					count += posterRenderers[i] != null && posterRenderers[i].enabled ? 1 : 0;
				}

				for (var i = 0; i < debugRenderers.Count; i++)
				{
					count += debugRenderers[i] != null && debugRenderers[i].enabled ? 1 : 0;
				}

				return count;
			}
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void InstallSceneHook()
		{
			SceneManager.sceneLoaded -= HandleSceneLoaded;
			SceneManager.sceneLoaded += HandleSceneLoaded;
		}

		private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
		{
			var roots = scene.GetRootGameObjects();
			for (var i = 0; i < roots.Length; i++)
			{
				// Each root yields at most one CafeWorldView. The board goes on that view's own
				// object, so Awake finds it with GetComponent.
				var cafeWorld = roots[i].GetComponentInChildren<CafeWorldView>(true);
				if (cafeWorld != null && cafeWorld.GetComponent<CafeWallPosterBoard>() == null)
				{
					cafeWorld.gameObject.AddComponent<CafeWallPosterBoard>();
				}
			}
		}

		private void Awake()
		{
			cafeWorld = GetComponent<CafeWorldView>();
		}

		private void OnEnable()
		{
			// OnDisable hid every renderer without changing the signature, so the next Refresh has
			// to rebuild.
			lastSignature = int.MinValue;
			refreshTimer = 0f;
			ResolveArt();
		}

		private void OnDisable()
		{
			HideAll();
		}

		private void Update()
		{
			refreshTimer -= Time.unscaledDeltaTime;
			if (refreshTimer > 0f)
			{
				return;
			}

			refreshTimer = RefreshSeconds;
			Refresh();
		}

		// Debug only: tile every slot with posters whether or not they are unlocked.
		public void SetDebugFillAllSlots(bool value)
		{
			debugFillAll = value;
			lastSignature = int.MinValue;
			Refresh();
		}

		public void GetShownPosters(List<KeyValuePair<string, Bounds>> results)
		{
			results.Clear();
			for (var i = 0; i < posterRenderers.Length; i++)
			{
				if (posterRenderers[i] != null && posterRenderers[i].enabled)
				{
					results.Add(new KeyValuePair<string, Bounds>(posterRenderers[i].gameObject.name, posterRenderers[i].bounds));
				}
			}

			for (var i = 0; i < debugRenderers.Count; i++)
			{
				if (debugRenderers[i] != null && debugRenderers[i].enabled)
				{
					results.Add(new KeyValuePair<string, Bounds>(debugRenderers[i].gameObject.name, debugRenderers[i].bounds));
				}
			}
		}

		private void Refresh()
		{
			ResolveArt();

			// Without a game root or context, or while the cafe name is awaited, context stays
			// null and no source unlocks; the wall stays empty unless debug fill is on.
			InternetCafeGameContext context = null;
			if (InternetCafeGameRoot.HasInstance)
			{
				var root = InternetCafeGameRoot.Instance;
				context = root.HasContext && !root.IsWaitingForCafeName ? root.Context : null;
			}

			if (hallStageView == null)
			{
				// Searched again on each refresh until found; until then the hall counts as 15
				// seats.
				hallStageView = UnityEngine.Object.FindFirstObjectByType<CafeHallStageView>(FindObjectsInactive.Include);
			}

			var stageSeats = hallStageView != null ? hallStageView.CurrentHallSeats : HallSeats;
			var signature = RefreshSignature(stageSeats, debugFillAll, context);
			if (signature == lastSignature)
			{
				return;
			}

			lastSignature = signature;
			HideAll();

			var placed = 0;
			for (var sourceIndex = 0; sourceIndex < Sources.Count; sourceIndex++)
			{
				if (!debugFillAll && !Sources[sourceIndex].IsUnlocked(context))
				{
					continue;
				}

				if (placed >= Slots.Count)
				{
					if (!warnedTooFewSlots)
					{
						warnedTooFewSlots = true;
						Debug.LogWarning("CafeWallPosterBoard has more unlocked posters than wall slots; the rest stay off the wall.", this);
					}

					break;
				}

				// The slot is used up even if it stays empty. With 15 seats and eight unlocked
				// sources, the eighth gets the slot at x 11.1, which needs 30 seats, so it stays
				// hidden.
				var slot = Slots[placed];
				placed++;

				// A slot that needs a bigger hall stays empty until the hall grows,
				// unless debug fill is on.
				if (slot.MinHallSeats <= stageSeats || debugFillAll)
				{
					Place(sourceIndex, slot);
				}
			}

			if (debugFillAll)
			{
				// Every source already holds a slot here, so slots 10 to 12 get fresh duplicates
				// of sources 0, 1 and 2.
				for (; placed < Slots.Count; placed++)
				{
					Place(placed % Sources.Count, Slots[placed], placed);
				}
			}
		}

		// Hall seat count, debug fill, and which sources are unlocked - the only state
		// the wall depends on.
		private static int RefreshSignature(int stageSeats, bool debugFill, InternetCafeGameContext context)
		{
			// Each flag is folded in as one bit after a multiply by 31; in C#'s default unchecked
			// context the products wrap instead of throwing.
			var signature = stageSeats;
			signature = signature * 31 + (debugFill ? 1 : 0);
			for (var i = 0; i < Sources.Count; i++)
			{
				signature = signature * 31 + (Sources[i].IsUnlocked(context) ? 1 : 0);
			}

			return signature;
		}

		private void Place(int sourceIndex, Slot slot, int extraIndex = -1)
		{
			if (!artSprites.TryGetValue(Sources[sourceIndex].ArtName, out var sprite)
				|| sprite == null
				|| cafeWorld == null)
			{
				return;
			}

			var renderer = extraIndex < 0 ? GetOrCreateRenderer(sourceIndex, sprite) : CreateDebugRenderer(sprite, extraIndex);

			// Every poster is sized to its height, not its width.
			var spriteHeight = sprite.bounds.size.y;
			// A sprite 2.6 units tall scales by 0.5 to reach 1.3; a near-zero height keeps scale 1
			// rather than divide by it.
			var uniformScale = spriteHeight > 0.0001f ? PosterHeight / spriteHeight : 1f;

			var renderTransform = renderer.transform;
			// Hall slots go under the scene's original poster parent when one was found, and
			// everything else under the world view. The world position is set right after, so the
			// false flag does not affect placement.
			renderTransform.SetParent(
				slot.MinHallSeats <= HallSeats && hallWallParent != null ? hallWallParent : cafeWorld.transform,
				false);
			// Slot coordinates are local to the world view, so the poster lands in the same spot
			// whichever parent was chosen.
			renderTransform.position = cafeWorld.transform.TransformPoint(new Vector3(slot.X, slot.Y, 0f));
			renderTransform.localScale = new Vector3(uniformScale, uniformScale, 1f);
			renderer.enabled = true;
		}

		private SpriteRenderer GetOrCreateRenderer(int sourceIndex, Sprite sprite)
		{
			if (posterRenderers[sourceIndex] == null)
			{
				posterRenderers[sourceIndex] = CreateRenderer("WallPoster_" + Sources[sourceIndex].ArtName, sprite);
			}

			return posterRenderers[sourceIndex];
		}

		private SpriteRenderer CreateDebugRenderer(Sprite sprite, int extraIndex)
		{
			var renderer = CreateRenderer("WallPoster_debug_" + extraIndex.ToString(CultureInfo.InvariantCulture), sprite);
			debugRenderers.Add(renderer);
			return renderer;
		}

		private SpriteRenderer CreateRenderer(string objectName, Sprite sprite)
		{
			var posterObject = new GameObject(objectName);
			// The object starts unparented and disabled until Place positions and enables it.
			posterObject.layer = gameObject.layer;

			var renderer = posterObject.AddComponent<SpriteRenderer>();
			renderer.sprite = sprite;

			// Same material, sorting and colour as the scene art.
			if (styleSource != null)
			{
				renderer.sharedMaterial = styleSource.sharedMaterial;
				renderer.sortingLayerID = styleSource.sortingLayerID;
				renderer.sortingOrder = styleSource.sortingOrder;
				renderer.color = styleSource.color;
			}

			renderer.enabled = false;
			return renderer;
		}

		private void HideAll()
		{
			for (var i = 0; i < posterRenderers.Length; i++)
			{
				if (posterRenderers[i] != null)
				{
					posterRenderers[i].enabled = false;
				}
			}

			for (var i = 0; i < debugRenderers.Count; i++)
			{
				if (debugRenderers[i] != null)
				{
					// Unity defers Destroy to the end of the frame, but the list is cleared at
					// once so no doomed renderer is reused.
					Destroy(debugRenderers[i].gameObject);
				}
			}

			debugRenderers.Clear();
		}

		// Collects the scene's poster art once, hides the scene's own poster renderers
		// and remembers a style source and the wall parent they hang under.
		private void ResolveArt()
		{
			// The flag is set before the scan, so a scene lacking the art is not searched again.
			if (artResolved || cafeWorld == null)
			{
				return;
			}

			artResolved = true;
			artSprites.Clear();
			legacyRenderers.Clear();

			// The search includes inactive children, and the first sprite seen for each texture
			// name is the one kept.
			var renderers = cafeWorld.GetComponentsInChildren<SpriteRenderer>(true);
			for (var i = 0; i < renderers.Length; i++)
			{
				var renderer = renderers[i];
				var sprite = renderer.sprite;
				if (sprite == null || sprite.texture == null || !IsPosterArt(sprite.texture.name))
				{
					continue;
				}

				legacyRenderers.Add(renderer);
				renderer.enabled = false;

				if (!artSprites.ContainsKey(sprite.texture.name))
				{
					artSprites.Add(sprite.texture.name, sprite);
				}

				// The last renderer showing poster_glxy sets the style and wall parent, or the
				// first poster renderer if none does.
				if (styleSource == null || sprite.texture.name == "poster_glxy")
				{
					styleSource = renderer;
					hallWallParent = renderer.transform.parent;
				}
			}

			// A source whose art never resolved simply never hangs.
			for (var i = 0; i < Sources.Count && !warnedMissingArt; i++)
			{
				// Only the first missing name is logged, and the flag stops the check on later
				// resolves.
				if (!artSprites.ContainsKey(Sources[i].ArtName))
				{
					warnedMissingArt = true;
					Debug.LogWarning("CafeWallPosterBoard found no scene art named '" + Sources[i].ArtName + "'; that poster cannot hang.", this);
				}
			}
		}

		private static bool IsPosterArt(string textureName)
		{
			for (var i = 0; i < Sources.Count; i++)
			{
				if (Sources[i].ArtName == textureName)
				{
					return true;
				}
			}

			return false;
		}
	}
}
