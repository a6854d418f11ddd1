// Stand-in world driver (no counterpart in the host): runs several game worlds in one process, each
// in its own StandInEngine scene with its own ZNet/ZDOMan/ZRoutedRpc/ZoneSystem/scene objects/local
// player, and swaps the game's static singletons and object registries (static lists such as all
// characters) to the world whose scene is being stepped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class World
{
    private static readonly List<World> s_all = new List<World>();
    private static List<FieldInfo> s_singletons;
    private static List<FieldInfo> s_registries;

    public static World Active { get; private set; }
    public static IReadOnlyList<World> All => s_all;

    public readonly string Name;
    public StandInScene Scene { get; private set; }
    public ZNet Net { get; private set; }
    private Player m_localPlayer;
    private readonly Dictionary<FieldInfo, object> m_saved = new Dictionary<FieldInfo, object>();
    private readonly Dictionary<FieldInfo, List<object>> m_savedLists = new Dictionary<FieldInfo, List<object>>();
    private bool m_alive;

    private World(string name)
    {
        Name = name;
    }

    public Player LocalPlayer => Active == this ? Player.m_localPlayer : m_localPlayer;

    public override string ToString() => Name;

    // ---- starting worlds

    public static World StartDedicated(string name = "server")
    {
        StandInEngine.Headless = true;
        return Create(name, true, true, false);
    }

    public static World StartHost(string name = "host") => Create(name, true, false, true);

    // A client with a local player, joined to the server over an in-memory socket pair.
    public static World StartClient(World server, string name = "client")
    {
        World w = Create(name, false, false, true);
        ZSteamSocket.CreatePair(out ZSteamSocket toServer, out ZSteamSocket toClient);
        server.Accept(toClient);
        w.Connect(toServer);
        return w;
    }

    private static World Create(string name, bool server, bool dedicated, bool withPlayer)
    {
        World w = new World(name);
        if (Active != null && Active.m_alive)
            Active.Capture();
        w.m_alive = true;
        s_all.Add(w);
        Active = w;
        // Every singleton starts empty; this world's objects fill them as they wake.
        w.Restore();
        w.Scene = StandInEngine.CreateScene(name, w.Activate);
        StandInEngine.Current = w.Scene;
        ZNet.Configure(server, dedicated, name);
        // ZNet first, so ZNet.instance and IsDedicated() are right in the later Awakes.
        w.Net = new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        StandInContent.CreateSceneObjects(withPlayer);
        w.Capture();
        return w;
    }

    // Client side of a connection made by a test acting as the server.
    public void Connect(ISocket socket) => Within(() => Net.Connect(socket));

    // Server side of a connection made by a test acting as a client.
    public void Accept(ISocket socket) => Within(() => Net.Accept(socket));

    private void Within(Action action)
    {
        World was = Active;
        Activate();
        action();
        if (was != null && was != this && was.m_alive)
            was.Activate();
    }

    // ---- the world's singletons

    // Static fields named instance/m_localPlayer of their own type (the singletons), and static
    // List<T> fields of engine objects (the registries), across the game assembly.
    private static List<FieldInfo> Singletons()
    {
        if (s_singletons != null)
            return s_singletons;
        s_singletons = new List<FieldInfo>();
        s_registries = new List<FieldInfo>();
        foreach (Type t in typeof(World).Assembly.GetTypes())
        {
            if (t.ContainsGenericParameters)
                continue;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                string n = f.Name;
                Type ft = f.FieldType;
                bool named = n == "instance" || n == "m_instance" || n == "m_localPlayer" || n == "<instance>k__BackingField";
                if (named && !f.IsInitOnly && !f.IsLiteral && ft.IsAssignableFrom(t))
                    s_singletons.Add(f);
                else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && typeof(UnityEngine.Object).IsAssignableFrom(ft.GetGenericArguments()[0]))
                    s_registries.Add(f);
            }
        }
        return s_singletons;
    }

    private static List<FieldInfo> Registries()
    {
        Singletons();
        return s_registries;
    }

    private void Capture()
    {
        foreach (FieldInfo f in Singletons())
            m_saved[f] = f.GetValue(null);
        foreach (FieldInfo f in Registries())
        {
            if (!(f.GetValue(null) is IList list))
                continue;
            if (!m_savedLists.TryGetValue(f, out List<object> copy))
                m_savedLists[f] = copy = new List<object>();
            copy.Clear();
            foreach (object o in list)
                copy.Add(o);
        }
        m_localPlayer = Player.m_localPlayer;
    }

    // The registries keep their list objects; only their contents change world.
    private void Restore()
    {
        foreach (FieldInfo f in Singletons())
            f.SetValue(null, m_saved.TryGetValue(f, out object v) ? v : null);
        foreach (FieldInfo f in Registries())
        {
            if (!(f.GetValue(null) is IList list))
                continue;
            list.Clear();
            if (m_savedLists.TryGetValue(f, out List<object> copy))
                foreach (object o in copy)
                    list.Add(o);
        }
        ZDOExtraData.s_current = ZDOMan.instance != null ? ZDOMan.instance.m_extraData : null;
    }

    // Makes this world the one the game's statics (ZNet.instance, Player.m_localPlayer, ...) point to.
    public void Activate()
    {
        if (!m_alive)
            return;
        StandInEngine.Current = Scene;
        if (Active == this)
            return;
        if (Active != null && Active.m_alive)
            Active.Capture();
        Active = this;
        Restore();
    }

    // ---- ending worlds

    public void Shutdown()
    {
        if (!m_alive)
            return;
        Activate();
        Net.Shutdown();
        Capture();
        m_alive = false;
        s_all.Remove(this);
        StandInEngine.Unload(Scene);
        if (Active == this)
        {
            m_saved.Clear();
            m_savedLists.Clear();
            Restore();
            Active = null;
            if (s_all.Count > 0)
                s_all[0].Activate();
        }
    }

    public static void ShutdownAll()
    {
        foreach (World w in new List<World>(s_all))
            w.Shutdown();
        StandInEngine.Reset();
        Active = null;
        foreach (FieldInfo f in Singletons())
            f.SetValue(null, null);
        foreach (FieldInfo f in Registries())
            (f.GetValue(null) as IList)?.Clear();
        ZDOExtraData.s_current = null;
    }

    // ---- time

    public static void Frame(float dt = 0.02f) => StandInEngine.Frame(dt);

    public static void Run(float seconds, float dt = 0.02f)
    {
        int frames = Mathf.Max(1, Mathf.CeilToInt(seconds / dt - 1e-4f));
        for (int i = 0; i < frames; i++)
            StandInEngine.Frame(dt);
    }
}
