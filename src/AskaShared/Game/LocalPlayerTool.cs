using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SandSailorStudio;
using SSSGame;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace AskaShared.Game;

/// <summary>
///   Attach a mod's components to the local player's character once, when the game spawns it. The local character
///   exists in every world, so the tool travels with the player whichever save is loaded.
/// </summary>
public static class LocalPlayerTool
{
    /// <summary>The scene a loaded save's world runs in.</summary>
    private const string WorldScene = "StreamingWorld";

    private sealed class Registration
    {
        public ManualLogSource Log;
        public string ObjectName;
        public Vector3 LocalPosition;
        public Type[] Components;
    }

    private static readonly List<Registration> Registrations = new();
    private static readonly HashSet<int> SubscribedManagers = new();
    private static bool _failureLogged;

    /// <summary>The local character, once a player has spawned in a world. Null before the first one.</summary>
    public static Character LocalCharacter { get; private set; }

    /// <summary>
    ///   Register a child object carrying the listed components on the local player's character. Call once per mod,
    ///   from its load. objectName must be unique to that mod.
    /// </summary>
    public static void Register(ManualLogSource log, string objectName, Vector3 localPosition, params Type[] components)
    {
        if (log == null) throw new ArgumentNullException(nameof(log));
        if (string.IsNullOrEmpty(objectName))
        {
            throw new ArgumentException("objectName is required and must be unique to this mod.", nameof(objectName));
        }

        // Only the first registration hooks sceneLoaded. Later mods share that one handler instead
        // of adding more.
        if (Registrations.Count == 0)
        {
            SceneManager.sceneLoaded += DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>(
                (Action<Scene, LoadSceneMode>)OnSceneLoaded);
        }

        Registrations.Add(new Registration
        {
            Log = log,
            ObjectName = objectName,
            LocalPosition = localPosition,
            Components = components ?? Array.Empty<Type>(),
        });
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // The manager is looked up on every scene load; one already subscribed to is skipped.
        try
        {
            // Registrations[0] always exists here, since the handler is added only by a Register
            // call.
            if (!GameManagers.TryGet<PlayerManager>(out PlayerManager manager) || manager == null)
            {
                if (scene.name == WorldScene)
                {
                    // A world loaded with no PlayerManager: the tools cannot attach, so say so.
                    Registrations[0].Log.LogError(
                        $"No PlayerManager when the world scene '{WorldScene}' loaded; the player tools {ObjectNames()} will not attach in this world.");
                }
                return;
            }
            // Keyed by instance ID, so a manager is subscribed once across repeated scene loads. A
            // new world's manager gets its own listener.
            if (!SubscribedManagers.Add(manager.GetInstanceID()))
            {
                return;
            }
            // The lambda captures this manager, so each spawn is read from the manager that raised
            // it.
            manager.OnPlayerSpawned.AddListener(DelegateSupport.ConvertDelegate<UnityAction>((Action)(() => OnPlayerSpawned(manager))));
        }
        catch (Exception ex)
        {
            LogFailureOnce(Registrations[0].Log, $"subscribing to the player spawn event threw - the player tools {ObjectNames()} may not attach", ex);
        }
    }

    private static void OnPlayerSpawned(PlayerManager manager)
    {
        Character character;
        try
        {
            character = manager.LocalPlayer?.playerCharacter;
            if (character == null)
            {
                throw new InvalidOperationException("PlayerManager.OnPlayerSpawned fired with no local player character.");
            }
            // Set before any attach, so the character is available even if every registration
            // fails.
            LocalCharacter = character;
        }
        catch (Exception ex)
        {
            LogFailureOnce(
                Registrations[0].Log,
                $"reading the local character threw - the player tools {ObjectNames()} did not attach",
                ex);
            return;
        }

        // Each registration is attached on its own, so one that fails does not stop the rest from attaching.
        foreach (Registration registration in Registrations)
        {
            try
            {
                Attach(character, registration);
            }
            catch (Exception ex)
            {
                LogFailureOnce(
                    registration.Log,
                    $"{registration.ObjectName}: attaching to the local player threw - it will do nothing in this world",
                    ex);
            }
        }
    }

    private static void Attach(Character character, Registration registration)
    {
        Transform host = character.gameObject.transform;
        // A child with this name means this mod already attached in this world - idempotent if the spawn event is
        // ever raised twice.
        if (host.Find(registration.ObjectName) != null)
        {
            return;
        }

        var go = new GameObject(registration.ObjectName);
        // worldPositionStays false makes LocalPosition relative to the character rather than to
        // the world origin.
        go.transform.SetParent(host, worldPositionStays: false);
        go.transform.localPosition = registration.LocalPosition;

        foreach (Type componentType in registration.Components)
        {
            // AddComponent takes the IL2CPP type, so the managed type is converted first.
            go.AddComponent(Il2CppType.From(componentType));
        }

        registration.Log.LogInfo($"{registration.ObjectName} attached to local player '{character.gameObject.name}'.");
    }

    /// <summary>
    ///   Logs only the first failure of the session, so a failure that repeats does not flood the log.
    /// </summary>
    private static void LogFailureOnce(ManualLogSource log, string message, Exception ex)
    {
        // One flag for all mods and all messages: after the first failure from any registration,
        // no other failure is logged this session.
        if (_failureLogged)
        {
            return;
        }
        _failureLogged = true;
        log.LogError($"{message}; reported once per session: {ex}");
    }

    /// <summary>The mod object names, for a message that tells the reader which tools the error is about.</summary>
    private static string ObjectNames()
    {
        string[] names = new string[Registrations.Count];
        for (int index = 0; index < names.Length; index++)
        {
            names[index] = $"'{Registrations[index].ObjectName}'";
        }
        return string.Join(", ", names);
    }
}
