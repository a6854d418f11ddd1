// Stand-in for the game's Terminal and Console: only what src/ calls. A command table that typed
// lines run against, with the built-in commands help, spawn and tame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool s_terminalInitialized;

    public List<string> m_lines = new List<string>();

    protected virtual void Awake() => InitTerminal();

    // Registers the built-in commands once; runs each time a terminal is created.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (s_terminalInitialized)
            return;
        s_terminalInitialized = true;
        new ConsoleCommand("help", "help - lists the commands", args =>
        {
            List<string> names = new List<string>(commands.Keys);
            names.Sort(System.StringComparer.Ordinal);
            foreach (string n in names)
                args.Context.AddString(commands[n].Description);
        });
        new ConsoleCommand("spawn", "spawn <prefab> [count] - places objects 2 m in front of you", Spawn, true);
        new ConsoleCommand("tame", "tame - tames the creatures within 20 m of you", Tame, true);
    }

    private static void Tame(ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            args.Context.AddString("tame needs a local player");
            return;
        }
        int n = 0;
        foreach (Character c in Character.GetAllCharacters())
            if (!c.IsPlayer() && !c.IsTamed() && c.m_nview != null && c.m_nview.IsValid() && Vector3.Distance(c.transform.position, player.transform.position) <= 20f)
            {
                c.m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
                n++;
            }
        args.Context.AddString("Tamed " + n + " creature(s)");
    }

    private static void Spawn(ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
        if (args.Length < 2)
            args.Context.AddString("usage: spawn <prefab> [count]");
        else if (player == null)
            args.Context.AddString("spawn needs a local player");
        else if (prefab == null)
            args.Context.AddString("missing object " + args[1]);
        else
        {
            int count = args.Length > 2 && int.TryParse(args[2], out int n) ? Mathf.Max(1, n) : 1;
            Vector3 forward = player.transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            for (int i = 0; i < count; i++)
                Instantiate(prefab, player.transform.position + forward * 2f + right * (i - (count - 1) / 2f), Quaternion.identity);
            args.Context.AddString("Spawning object " + prefab.name + (count > 1 ? " x" + count : ""));
        }
    }

    // Runs a typed line: its first word names the command.
    public void TryRunCommand(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
            return;
        AddString(text);
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("unknown command: " + args[0]);
            return;
        }
        try
        {
            // No permission check runs before the action: IsCheat and IsNetwork are stored but
            // never read here. The game's Terminal, by contrast, refuses a cheat command while
            // cheats are off.
            command.RunAction(args);
        }
        catch (System.Exception e)
        {
            AddString(args[0] + " failed: " + e.Message);
        }
    }

    public virtual void AddString(string text) => m_lines.Add(text);
}

public class Console : Terminal
{
    public static Console instance;
    private string m_world;

    protected override void Awake()
    {
        instance = this;
        m_world = UnityEngine.StandInEngine.Current.Name;
        base.Awake();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // Every line also goes to the process's standard output.
    public override void AddString(string text)
    {
        base.AddString(text);
        System.Console.Out.WriteLine("[" + m_world + "] " + text);
    }
}
