// Stand-in for the game Valheim: its world generator, minimap, local player, zone system, popups,
// tooltips and console. Not the game; only what the plug-in, the EpicLoot replacement and the
// example call, with plain behaviour that lets the plug-in run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>
    /// A fixed layout in place of the game's terrain: rings around the world centre, the middle
    /// two split in halves, then ocean.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel, bool waterAlwaysOcean)
    {
        double radius = Math.Sqrt((double)wx * wx + (double)wy * wy);
        if (radius < 2000d) return Heightmap.Biome.Meadows;
        if (radius < 4000d) return wx < 0f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        if (radius < 6000d) return wy < 0f ? Heightmap.Biome.Plains : Heightmap.Biome.Mountain;
        return radius < 7500d ? Heightmap.Biome.Mistlands : Heightmap.Biome.Ocean;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    /// <summary>
    /// One bit per map pixel, pixel (x, y) at index y * m_textureSize + x.
    /// </summary>
    private BitArray m_explored;
    private BitArray m_exploredOthers;

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_explored.Length);
    }

    /// <summary>
    /// True only when the pixel was not explored before.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(int x, int y)
    {
        return Set(m_explored, x, y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExploreOthers(int x, int y)
    {
        return Set(m_exploredOthers, x, y);
    }

    private bool Set(BitArray bits, int x, int y)
    {
        int index = y * m_textureSize + x;
        if (bits[index]) return false;
        bits[index] = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset()
    {
        m_explored.SetAll(false);
        m_exploredOthers.SetAll(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSharedMapData()
    {
        m_exploredOthers.SetAll(false);
    }

    /// <summary>
    /// The data is the player's own explored bits, packed; shared exploration starts empty.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapData(byte[] data)
    {
        m_explored = new BitArray(data);
        m_exploredOthers = new BitArray(m_explored.Length);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAndExplore(BitArray explored, BitArray exploredOthers)
    {
        m_explored = new BitArray(explored);
        m_exploredOthers = new BitArray(exploredOthers);
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center = 2
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private static long lastId;
    private readonly long id = ++lastId;

    private void Awake()
    {
        m_localPlayer = this;
    }

    public long GetPlayerID()
    {
        return id;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        System.Console.WriteLine("[" + type + " message] " + msg);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake()
    {
        instance = this;
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public class WarningPopup
{
    internal readonly string Header;
    internal readonly string Text;
    internal readonly Action OkPressed;

    public WarningPopup(string header, string text, Action okButtonPressedCallback)
    {
        Header = header;
        Text = text;
        OkPressed = okButtonPressedCallback;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    private readonly Stack<WarningPopup> popups = new Stack<WarningPopup>();

    private void Awake()
    {
        instance = this;
    }

    public static bool IsAvailable()
    {
        return instance;
    }

    public static bool IsVisible()
    {
        return IsAvailable() && instance.popups.Count > 0;
    }

    public static void Push(WarningPopup popup)
    {
        instance.popups.Push(popup);
        System.Console.WriteLine("[Popup] " + popup.Header + "\n" + popup.Text);
    }

    public static void Pop()
    {
        instance.popups.Pop();
    }

    public static void SetFocus()
    {
    }

    /// <summary>
    /// The player presses OK on the popup on top.
    /// </summary>
    public static void PressOk()
    {
        instance.popups.Peek().OkPressed();
    }
}

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public RectTransform m_chatWindow;

    public void AddString(string text)
    {
        System.Console.WriteLine("[Console] " + text);
    }

    /// <summary>
    /// Runs a line typed into the console: its first word names the command.
    /// </summary>
    public void TryRunCommand(string text)
    {
        ConsoleCommand command;
        if (commands.TryGetValue(text.Split(' ')[0], out command)) command.Run(new ConsoleEventArgs { Context = this });
        else AddString("Unknown command: " + text);
    }

    public class ConsoleEventArgs
    {
        public Terminal Context { get; internal set; }
    }

    public class ConsoleCommand
    {
        internal readonly Action<ConsoleEventArgs> Run;

        /// <summary>
        /// Constructing a command registers it by name.
        /// </summary>
        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action)
        {
            Run = action;
            commands[command] = this;
        }
    }
}

public class Console : Terminal
{
    public static Console instance;

    /// <summary>
    /// The console starts closed.
    /// </summary>
    private void Awake()
    {
        instance = this;
        m_chatWindow = new GameObject().AddComponent<RectTransform>();
        m_chatWindow.gameObject.SetActive(false);
    }

    public static bool IsVisible()
    {
        return instance && instance.m_chatWindow.gameObject.activeSelf;
    }
}
