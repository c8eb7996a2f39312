/*
 * Checks how IntroTutorialPresentationView picks a presentation variant for a tutorial step. The
 * constructor fills the view's private lists by reflection with one BuyStarterPc step holding two
 * variants. The first points at a runtime target with no anchor; the second is anchored to the
 * taskbar with no runtime target. A stub provider always returns the starter card and records the
 * id it was asked for, so which variant wins depends only on whether the card is active.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace InternetCafeIdle.Tests
{
    [Collection("Engine")]
    public class IntroTutorialPresentationViewTests
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        private readonly IntroTutorialPresentationView view;
        private readonly RectTransform taskbarAnchor;
        private readonly RectTransform starterCard;

        public IntroTutorialPresentationViewTests()
        {
            StandInPlayer.Reset(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            view = new GameObject("IntroTutorial").AddComponent<IntroTutorialPresentationView>();
            taskbarAnchor = new GameObject("TaskbarAnchor").AddComponent<RectTransform>();
            starterCard = new GameObject("StarterCard").AddComponent<RectTransform>();

            // The scene lists the store-card variant before the always-visible taskbar one.
            var step = new IntroTutorialStepPresentation();
            Set(step, "step", IntroTutorialStepId.BuyStarterPc);
            Set(step, "variants", new List<IntroTutorialPresentationVariant>
            {
                Variant(null, IntroTutorialRuntimeTargetId.StarterReadyPcCard),
                Variant(taskbarAnchor, IntroTutorialRuntimeTargetId.None),
            });
            Set(view, "stepPresentations", new List<IntroTutorialStepPresentation> { step });
        }

        [Fact]
        public void RuntimeTargetVariantWinsWhileItsTargetIsShown()
        {
            var provider = new Provider(starterCard);

            Assert.True(view.TryResolve(IntroTutorialStepId.BuyStarterPc, provider, out RectTransform anchor, out GameObject indicator, out RectTransform target));
            // The runtime-target variant supplies no anchor or indicator; only the target is
            // filled.
            Assert.Null(anchor);
            Assert.Null(indicator);
            Assert.Same(starterCard, target);
            Assert.Equal(IntroTutorialRuntimeTargetId.StarterReadyPcCard, provider.Asked);
        }

        [Fact]
        public void MissingRuntimeTargetFallsThroughToTheNextVariant()
        {
            // With the card inactive the provider still returns it, so falling through shows the
            // view itself rejects an inactive target.
            starterCard.gameObject.SetActive(false);

            Assert.True(view.TryResolve(IntroTutorialStepId.BuyStarterPc, new Provider(starterCard), out RectTransform anchor, out _, out RectTransform target));
            Assert.Same(taskbarAnchor, anchor);
            Assert.Null(target);
            // The overload without a provider resolves the same step to the taskbar anchor as
            // well.
            Assert.True(view.TryResolve(IntroTutorialStepId.BuyStarterPc, out anchor, out _));
            Assert.Same(taskbarAnchor, anchor);
        }

        [Theory]
        [InlineData(IntroTutorialStepId.None)]
        [InlineData(IntroTutorialStepId.MiniGames)]
        public void StepsWithoutPresentationResolveNothing(IntroTutorialStepId step)
        {
            // None and MiniGames have no step entry, so TryResolve returns false.
            Assert.False(view.TryResolve(step, new Provider(starterCard), out _, out _, out _));
        }

        private static IntroTutorialPresentationVariant Variant(RectTransform anchor, IntroTutorialRuntimeTargetId target)
        {
            var variant = new IntroTutorialPresentationVariant();
            Set(variant, "tooltipAnchor", anchor);
            Set(variant, "runtimeIndicatorTarget", target);
            return variant;
        }

        /// <summary>
        /// Looks up a non-public instance field by name on the owner's runtime type and sets it; a
        /// public or renamed field makes GetField return null and the set throw.
        /// </summary>
        private static void Set(object owner, string field, object value)
        {
            owner.GetType().GetField(field, Private).SetValue(owner, value);
        }

        private sealed class Provider : IIntroTutorialRuntimeTargetProvider
        {
            private readonly RectTransform target;

            public Provider(RectTransform target)
            {
                this.target = target;
            }

            public IntroTutorialRuntimeTargetId Asked { get; private set; }

            /// <summary>
            /// Always succeeds with the same target and keeps the last id asked, so tests can check
            /// which runtime target was requested.
            /// </summary>
            public bool TryGetIntroTutorialRuntimeTarget(IntroTutorialRuntimeTargetId targetId, out RectTransform result)
            {
                Asked = targetId;
                result = target;
                return true;
            }
        }
    }
}
