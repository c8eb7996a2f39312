using System;
using System.Collections.Generic;
using UnityEngine;

namespace InternetCafeIdle
{
    // Follows the runtime context across new game, continue and repair.
    public sealed class AutoBuilderUiBinding
    {
        /// <summary>
        /// changed re-renders the whole UI and is raised after every binding change; jobFinished is
        /// optional and, when given, runs before that re-render.
        /// </summary>
        public AutoBuilderUiBinding(Action changed, Action<AutoBuilderJobFinished> jobFinished = null)
        {
            this.changed = changed;
            this.jobFinished = jobFinished;
        }

        public InternetCafeGameContext Context { get; private set; }

        public AutoBuilderService Service
        {
            get { return Context != null ? Context.AutoBuilder : null; }
        }

        public bool IsUnlocked
        {
            get
            {
                AutoBuilderService service = Service;
                return service != null && service.IsUnlocked;
            }
        }

        public void Enable()
        {
            // Enable may run more than once. Root events are re-subscribed only when the root
            // instance differs, so repeated calls never add a second handler.
            InternetCafeGameRoot newRoot = InternetCafeGameRoot.HasInstance ? InternetCafeGameRoot.Instance : null;
            if (gameRoot != newRoot)
            {
                DetachRoot();
                gameRoot = newRoot;
                if (gameRoot != null)
                {
                    gameRoot.RuntimeContextChanged += HandleRuntimeContextChanged;
                    gameRoot.NewGameWaitingForCafeName += HandleNewGameWaitingForCafeName;
                }
            }

            // The language subscription sits on the root's application events, not the context's,
            // so it outlives context swaps and is created only once.
            if (languageChangedSubscription == null && gameRoot != null)
            {
                languageChangedSubscription = gameRoot.ApplicationEvents.Subscribe<LanguageChanged>(
                    _ => { if (changed != null) changed(); });
            }

            // Bind returns early when the context is unchanged, so the changed call below is what
            // guarantees a first render after Enable.
            Bind(gameRoot != null && gameRoot.HasContext ? gameRoot.Context : null);
            if (changed != null)
            {
                changed();
            }
        }

        // Enable registers with the root's RuntimeContextChanged, and the root
        // can appear after Enable. Without this late re-bind the UI keeps
        // reading the null context that existed at Enable time until some
        // other binding event happens.
        public void EnsureAttached()
        {
            if (gameRoot == null && InternetCafeGameRoot.HasInstance)
            {
                Enable();
            }
        }

        public void Disable()
        {
            if (languageChangedSubscription != null)
            {
                languageChangedSubscription.Dispose();
                languageChangedSubscription = null;
            }

            // Context subscriptions are disposed through Bind(null) before the root is dropped, so
            // neither a released context nor the old root can call back into the UI.
            Bind(null);
            DetachRoot();
        }

        private void DetachRoot()
        {
            if (gameRoot != null)
            {
                gameRoot.RuntimeContextChanged -= HandleRuntimeContextChanged;
                gameRoot.NewGameWaitingForCafeName -= HandleNewGameWaitingForCafeName;
            }

            gameRoot = null;
        }

        // Repair workflow: the save was quarantined and the context was just released.
        // The old service no longer exists, so rendering it would compute against stale state.
        private void HandleRuntimeContextChanged(InternetCafeGameContext runtimeContext)
        {
            Bind(runtimeContext);
            if (changed != null)
            {
                changed();
            }
        }

        // Home Continue in the FP2 flow: the pre-name New Game path disposes the
        // context WITHOUT announcing it (it is still null then, nothing to
        // compare), after which the player may keep the old save - and with it
        // the old context. The service read next must be the name page's blank
        // one again; checking the root at compose time would never notice.
        private void HandleNewGameWaitingForCafeName()
        {
            Bind(null);
            if (changed != null)
            {
                changed();
            }
        }

        private void Bind(InternetCafeGameContext runtimeContext)
        {
            // Re-binding the same context would stack a second set of handlers and re-render once
            // per event per set.
            if (ReferenceEquals(Context, runtimeContext))
            {
                return;
            }

            // The old context's handlers are disposed before Context is replaced, so events from a
            // released context never reach the UI.
            for (int i = 0; i < subscriptions.Count; i++)
            {
                if (subscriptions[i] != null)
                {
                    subscriptions[i].Dispose();
                }
            }

            subscriptions.Clear();
            Context = runtimeContext;
            if (Context == null)
            {
                return;
            }

            // Plain re-render on change.
            subscriptions.Add(Context.Events.Subscribe<AutoBuilderChanged>(_ => { if (changed != null) changed(); }));
            subscriptions.Add(Context.Events.Subscribe<AutoBuilderJobStarted>(_ => { if (changed != null) changed(); }));
            subscriptions.Add(Context.Events.Subscribe<AutoBuilderJobFinished>(HandleJobFinished));
        }

        private void HandleJobFinished(AutoBuilderJobFinished finished)
        {
            // The job callback runs before the re-render, so whatever it sets up is already in
            // place when the window redraws.
            if (jobFinished != null)
            {
                jobFinished(finished);
            }

            if (changed != null)
            {
                changed();
            }
        }

        private readonly Action changed;
        private readonly Action<AutoBuilderJobFinished> jobFinished;
        private readonly List<IDisposable> subscriptions = new List<IDisposable>(3);
        private InternetCafeGameRoot gameRoot;
        private IDisposable languageChangedSubscription;
    }
}
