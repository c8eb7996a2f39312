/*
 * Holds the fixed visual traits of one currency piece kind: its motion class, drawn size and
 * shadow offset, all set once at construction.
 */
using UnityEngine;

namespace InternetCafeIdle
{
	internal readonly struct CafeWorldCurrencyVisualDefinition
	{
		public CafeWorldCurrencyKind Kind { get; }
		public CafeWorldCurrencyMotionClass MotionClass { get; }
		public Vector2 Size { get; }
		public Vector2 ShadowOffset { get; }

		public CafeWorldCurrencyVisualDefinition(
			CafeWorldCurrencyKind kind,
			CafeWorldCurrencyMotionClass motionClass,
			Vector2 size,
			Vector2 shadowOffset)
		{
			Kind = kind;
			MotionClass = motionClass;
			Size = size;
			ShadowOffset = shadowOffset;
		}
	}
}
