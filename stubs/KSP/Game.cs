// Stand-in for the game's scenes, events, add-on start and celestial bodies: only what GalacticDisk,
// the example and the tests call, behaving as the game does.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Only some of the game's scenes are listed here; the values match the game's numbering.
/// </summary>
public enum GameScenes { LOADING = 0, MAINMENU = 2, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8 }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    // Values of scene-bound startups equal their GameScenes.
    public enum Startup { EveryScene = -1, MainMenu = 2 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire(T data) { foreach (OnEvent handler in handlers.ToArray()) handler(data); }
}

public static class GameEvents
{
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventData<GameScenes> onLevelWasLoaded = new EventData<GameScenes>();
    public static readonly EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>();
}

public static class HighLogic
{
    static readonly HashSet<Type> startedOnce = new HashSet<Type>();
    public static GameScenes LoadedScene { get; private set; } = GameScenes.LOADING;

    /// <summary>
    /// Unloads the old scene's objects, except those kept by DontDestroyOnLoad, and starts every
    /// [KSPAddon] of the loaded assemblies that fits the new scene.
    /// </summary>
    public static void LoadScene(GameScenes scene)
    {
        // Everything from the load request to onLevelWasLoadedGUIReady happens inside this one
        // call, whereas the game loads the new scene over later frames before the loaded events
        // fire.
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        UnityEngine.SceneManagement.SceneManager.LoadScene(scene.ToString());
        LoadedScene = scene;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type type in types)
            {
                if (type == null || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                var addon = (KSPAddon)Attribute.GetCustomAttribute(type, typeof(KSPAddon));
                if (addon == null || (addon.startup != KSPAddon.Startup.EveryScene && (int)addon.startup != (int)scene)) continue;
                if (addon.once && !startedOnce.Add(type)) continue;
                new GameObject(type.Name).AddComponent(type);
            }
        }
        GameEvents.onLevelWasLoaded.Fire(scene);
        GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
    }
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double sqrMagnitude { get { return x * x + y * y + z * z; } }
    public double magnitude { get { return Math.Sqrt(sqrMagnitude); } }
    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
}

public class Orbit
{
    public double inclination, LAN;
    public Orbit(double inclination, double LAN) { this.inclination = inclination; this.LAN = LAN; }
    /// <summary>The orbit's normal in the game's z-up frame, from inclination and ascending node (degrees).</summary>
    public Vector3d GetOrbitNormal()
    {
        double i = inclination * Math.PI / 180, l = LAN * Math.PI / 180;
        return new Vector3d(Math.Sin(l) * Math.Sin(i), -Math.Cos(l) * Math.Sin(i), Math.Cos(i));
    }
}

public class CelestialBody : MonoBehaviour
{
    public GameObject scaledBody;
    public Orbit orbit;
    public Vector3d position;
    public double Radius;
    public bool atmosphere, isStar;
    public double atmosphereDepth;
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies { get; set; } = new List<CelestialBody>();
    public static CelestialBody GetBodyByName(string name)
    {
        if (Bodies == null) return null;
        foreach (CelestialBody body in Bodies) if (body != null && body.name == name) return body;
        return null;
    }
}

public static class ScaledSpace
{
    public const double ScaleFactor = 6000;
    public static Vector3d ScaledToLocalSpace(Vector3 scaled) { return (Vector3d)scaled * ScaleFactor; }
}

/// <summary>
/// Universal time here restarts at 0 on every run, unlike the game, whose universal time is kept in
/// the save.
/// </summary>
public static class Planetarium
{
    /// <summary>Universal time runs with the game clock from 0.</summary>
    public static double GetUniversalTime() { return Time.time; }
    public static Quaternion Rotation { get; set; } = Quaternion.identity;
}

public class Sun : MonoBehaviour
{
    public static Sun Instance { get; private set; }
    public CelestialBody sun;
    void Awake() { Instance = this; }
}

public static class MapView
{
    public static bool MapIsEnabled { get; set; }
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch { get; private set; }
    public Camera mainCamera;
    void Awake() { fetch = this; }
}

// The stock main-menu objects that GalacticDisk looks up by name.
public class MainMenuEnvLogic : MonoBehaviour { public Camera landscapeCamera; }
public class GalaxyCubeControl : MonoBehaviour { }
public class GalaxyCameraControl : MonoBehaviour { }
