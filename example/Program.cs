// The host's part: runs the frame loop on typed commands and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Session
{
    /// <summary>
    /// Invariant culture, so "0.5" parses and prints the same on any machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static List<string> heldAxes = new List<string>();
    static List<KeyCode> heldKeys = new List<KeyCode>();

    /// <summary>
    /// Clearing the held lists keeps a restarted session from releasing, on its first line, inputs
    /// left over from an earlier one.
    /// </summary>
    public static void Start(string dataFolder)
    {
        MazeScene.Register();
        heldAxes.Clear();
        heldKeys.Clear();
        Host.Start(MazeScene.Name, dataFolder);
    }

    public static GameObject Find(string name) => Host.SceneObjects.FirstOrDefault(g => g.name == name);

    /// <summary>Runs one typed line and returns what it prints.</summary>
    public static string Run(string line)
    {
        var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // A lone "map" prints the maze without running a frame or touching any input.
        if (tokens.Count == 1 && tokens[0] == "map") return Map();
        int frames = 1;
        // A trailing plain number is the frame count: "Space 10" holds Space for ten frames, and a
        // lone "5" runs five frames with nothing held. NumberStyles.None refuses signs and
        // decimals, so "-3" or "2.5" are not taken as counts.
        if (tokens.Count > 0 && int.TryParse(tokens[^1], NumberStyles.None, Inv, out int n)) { frames = n; tokens.RemoveAt(tokens.Count - 1); }
        // Cleared per line so that only sounds started during this line's frames are printed.
        Host.Sounds.Clear();
        var output = new StringBuilder();
        var axes = new List<string>();
        var keys = new List<KeyCode>();
        // A touch lasts only for the line that names it; the next line without it ends that
        // finger.
        Input.fingers.Clear();
        foreach (var token in tokens)
        {
            // Split at the first '=' only, so "slide=Volume=0.5" keeps "Volume=0.5" whole as its
            // value.
            string[] kv = token.Split('=', 2);
            string value = kv.Length > 1 ? kv[1] : null;
            switch (kv[0])
            {
                case "mouse": Input.mousePosition = Point(value); break;
                case "touch": Input.fingers.Add(Point(value)); break;
                case "click": Act(value, output, g => g.GetComponent<Button>()?.onClick.Invoke()); break;
                case "hover": Act(value, output, g => Pointer(g, EventTriggerType.PointerEnter)); break;
                case "leave": Act(value, output, g => Pointer(g, EventTriggerType.PointerExit)); break;
                case "slide":
                    // Without '=' the value is null and becomes "", which gives one part and so
                    // the unknown-command message.
                    string[] sv = (value ?? "").Split('=');
                    if (sv.Length < 2) { output.AppendLine("unknown command: " + token); break; }
                    Act(sv[0], output, g => g.GetComponent<Slider>().value = float.Parse(sv[1], Inv));
                    break;
                default:
                    // Any other name=value holds an axis, with underscores standing for spaces:
                    // "Mouse_X=0.3" sets "Mouse X" to 0.3. A bare word must match a KeyCode name
                    // exactly, case included, so "space" is unknown.
                    if (value != null) { axes.Add(kv[0].Replace('_', ' ')); Input.SetAxis(axes[^1], float.Parse(value, Inv)); }
                    else if (Enum.TryParse(kv[0], out KeyCode key)) { keys.Add(key); Input.SetKey(key, true); }
                    else output.AppendLine("unknown command: " + token);
                    break;
            }
        }
        // What the line before held and this one does not is released now: what two lines in a row hold stays held.
        foreach (var a in heldAxes.Except(axes)) Input.SetAxis(a, 0);
        // A key kept from the previous line is not pressed again, so its down event comes only
        // from the first line that holds it.
        foreach (var k in heldKeys.Except(keys)) Input.SetKey(k, false);
        (heldAxes, heldKeys) = (axes, keys);
        // All inputs are set before the frames run, and the screen is printed once, after the last
        // of them.
        Host.RunFrames(frames);
        output.Append(Screen());
        if (Host.QuitRequested) output.AppendLine("quit");
        return output.ToString();
    }

    static Vector2 Point(string xy)
    {
        string[] p = xy.Split(',');
        return new Vector2(float.Parse(p[0], Inv), float.Parse(p[1], Inv));
    }

    /// <summary>
    /// A missing object is reported in the output instead of throwing, and the rest of the line
    /// still runs.
    /// </summary>
    static void Act(string name, StringBuilder output, Action<GameObject> action)
    {
        var g = Find(name);
        if (g == null) output.AppendLine("not on screen: " + name);
        else action(g);
    }

    /// <summary>
    /// Invokes every entry of the given type directly with an empty BaseEventData; an object with
    /// no EventTrigger gets an empty list, so nothing happens.
    /// </summary>
    static void Pointer(GameObject g, EventTriggerType type)
    {
        foreach (var entry in g.GetComponent<EventTrigger>()?.triggers ?? new List<EventTrigger.Entry>())
            if (entry.eventID == type) entry.callback.Invoke(new BaseEventData());
    }

    public static string Screen()
    {
        var s = new StringBuilder();
        s.AppendLine(string.Format(Inv, "time {0:F2} timeScale {1} fullScreen {2}", Time.time, Time.timeScale, UnityEngine.Screen.fullScreen));
        var player = GameObject.Find("Player");
        s.AppendLine(string.Format(Inv, "player {0} enemies {1} items {2}", player != null ? player.transform.position.ToString() : "-",
            GameObject.FindGameObjectsWithTag("enemy").Length, GameObject.FindGameObjectsWithTag("item").Length));
        foreach (var g in Host.SceneObjects)
        {
            if (g.name.EndsWith("Panel")) s.AppendLine("panel " + g.name);
            var text = g.GetComponent<TMP_Text>();
            if (text != null) s.AppendLine("text " + g.name + ": " + text.text.Replace("\n", "\\n"));
        }
        foreach (var sound in Host.Sounds) s.AppendLine("sound " + sound);
        return s.ToString();
    }

    /// <summary>The maze from above: one row per z, high z first.</summary>
    public static string Map()
    {
        var walls = GameObject.FindGameObjectsWithTag("ob_wall");
        if (walls.Length == 0) return "no maze\n";
        // The grid is square, sized by the highest rounded wall x: walls at x 0 to 10 give an 11
        // by 11 grid, and Mark drops anything outside it.
        int size = walls.Max(w => Mathf.RoundToInt(w.transform.position.x)) + 1;
        var grid = new char[size, size];
        for (int x = 0; x < size; x++) for (int z = 0; z < size; z++) grid[x, z] = '.';
        void Mark(GameObject g, char c)
        {
            Vector3 p = g.transform.position;
            int x = Mathf.RoundToInt(p.x), z = Mathf.RoundToInt(p.z);
            if (x >= 0 && x < size && z >= 0 && z < size) grid[x, z] = c;
        }
        foreach (var w in walls)
            if (Math.Abs(w.transform.position.x % 1) < 0.01f && Math.Abs(w.transform.position.z % 1) < 0.01f) Mark(w, '#');
        // Later marks overwrite earlier ones in a cell, so the player shows over the goal, the
        // goal over enemies, enemies over items and items over walls.
        foreach (var i in GameObject.FindGameObjectsWithTag("item")) Mark(i, 'i');
        foreach (var e in GameObject.FindGameObjectsWithTag("enemy")) Mark(e, 'E');
        var goal = GameObject.Find("goal");
        if (goal != null) Mark(goal, 'G');
        Mark(GameObject.Find("Player"), 'P');
        var s = new StringBuilder();
        // Rows run from the highest z down, so +z is up on the printout.
        for (int z = size - 1; z >= 0; z--)
        {
            for (int x = 0; x < size; x++) s.Append(grid[x, z]);
            s.AppendLine();
        }
        return s.ToString();
    }
}

public static class Program
{
    public static void Main()
    {
        Session.Start(Directory.GetCurrentDirectory());
        string line;
        // Stops at the end of input, at a line that is "quit" after trimming, or once a line's
        // frames have asked to quit, after that line's output is printed.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            Console.Write(Session.Run(line));
            if (Host.QuitRequested) return;
        }
    }
}
