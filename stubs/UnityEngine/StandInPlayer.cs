// The stand-in's own runner for the host program and tests (not Unity API; see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Does what the player loop does: runs frames, the [RuntimeInitializeOnLoadMethod] methods,
    /// focus changes and the quit sequence. Not part of the Unity API.
    /// A host starts with <see cref="Reset"/>, calls <see cref="RunRuntimeInitializeOnLoadMethods"/>,
    /// creates the scene's objects, calls <see cref="RunAfterSceneLoadMethods"/>, then runs
    /// <see cref="Frame"/> until <see cref="QuitRequested"/> and calls <see cref="Quit"/>.
    /// </summary>
    public static class StandInPlayer
    {
        /// <summary>True once the game called Application.Quit (until the quit is cancelled or Reset).</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>
        /// Destroys every object (their OnDisable/OnDestroy run), resets Time, Application and
        /// the Resources cache, and makes persistentDataPath the given folder (created if missing).
        /// Tests call it between cases.
        /// </summary>
        public static void Reset(string persistentDataPath)
        {
            Engine.DestroyAll();
            Time.Reset();
            Application.Reset(persistentDataPath);
            Resources.ClearCache();
            InputSystem.Keyboard.current.ResetState();
            InputSystem.Mouse.current.ResetState();
            QuitRequested = false;
            if (!string.IsNullOrEmpty(persistentDataPath))
            {
                Directory.CreateDirectory(persistentDataPath);
            }
        }

        /// <summary>
        /// Calls the static methods marked [RuntimeInitializeOnLoadMethod] of the phases before
        /// the scene loads, in Unity's order: SubsystemRegistration, AfterAssembliesLoaded,
        /// BeforeSplashScreen, BeforeSceneLoad. Call it before creating the scene's objects.
        /// </summary>
        public static void RunRuntimeInitializeOnLoadMethods(params Assembly[] assemblies)
        {
            RunPhase(assemblies, RuntimeInitializeLoadType.SubsystemRegistration);
            RunPhase(assemblies, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunPhase(assemblies, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunPhase(assemblies, RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        /// <summary>
        /// Calls the [RuntimeInitializeOnLoadMethod] methods of the AfterSceneLoad phase (the
        /// attribute's default). Call it once the scene's objects exist.
        /// </summary>
        public static void RunAfterSceneLoadMethods(params Assembly[] assemblies)
        {
            RunPhase(assemblies, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        private static void RunPhase(Assembly[] assemblies, RuntimeInitializeLoadType phase)
        {
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = Array.FindAll(exception.Types, t => t != null);
                }
                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute == null || attribute.loadType != phase || method.GetParameters().Length != 0)
                        {
                            continue;
                        }
                        try
                        {
                            method.Invoke(null, null);
                        }
                        catch (TargetInvocationException exception)
                        {
                            Debug.LogException(exception.InnerException ?? exception);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one frame of deltaSeconds: advances Time, then pending Start calls, Update,
        /// the coroutines waiting for a frame or for time, LateUpdate, the end-of-frame
        /// coroutines, and last the pending Destroy calls.
        /// </summary>
        public static void Frame(float deltaSeconds)
        {
            Time.Advance(deltaSeconds);
            Engine.RunStarts();
            Engine.RunUpdate("Update");
            Coroutines.RunAfterUpdate();
            Engine.RunUpdate("LateUpdate");
            Coroutines.RunEndOfFrame();
            Engine.RunPendingDestroys();
        }

        /// <summary>Runs count frames of deltaSeconds each.</summary>
        public static void Frames(int count, float deltaSeconds)
        {
            for (int i = 0; i < count; i++)
            {
                Frame(deltaSeconds);
            }
        }

        /// <summary>Sets Application.isFocused and sends OnApplicationFocus(focus) to the active scripts.</summary>
        public static void SetFocus(bool focus)
        {
            Application.isFocused = focus;
            Engine.Broadcast("OnApplicationFocus", focus, true);
        }

        /// <summary>Sends OnApplicationPause(paused) to the active scripts.</summary>
        public static void SetPaused(bool paused)
        {
            Engine.Broadcast("OnApplicationPause", paused, true);
        }

        /// <summary>
        /// The player's quit sequence. Application.wantsToQuit handlers are asked first: if one
        /// returns false nothing else happens and false is returned (QuitRequested is cleared).
        /// Otherwise OnApplicationQuit goes to the active scripts, then every object is destroyed
        /// (OnDisable, OnDestroy), and true is returned.
        /// </summary>
        public static bool Quit()
        {
            if (!Application.AskWantsToQuit())
            {
                QuitRequested = false;
                return false;
            }
            Engine.Broadcast("OnApplicationQuit", null, false);
            Engine.DestroyAll();
            return true;
        }
    }
}
