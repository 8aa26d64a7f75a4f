// The host: plays the game around the plug-in. It builds the stand-in world, loads MorphMod through
// the loader and turns each command into the keys, clicks and frames a player would give; every
// command ends with one frame. Tests drive the plug-in through the same commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using MorphMod;
using UnityEngine;

public class Host
{
    private readonly List<string> _output = new List<string>();

    /// <summary>
    /// The output hook is set before World.Build so prints made while building land in the list,
    /// and the plug-in is loaded only after the world is built.
    /// </summary>
    public Host()
    {
        World.Output = _output.Add;
        World.Build();
        Plugin = Chainloader.Load<MorphModPlugin>();
    }

    public MorphModPlugin Plugin { get; }

    // Runs one command and returns what it printed.
    public List<string> Run(string command)
    {
        // Cleared on every run so the returned copy holds only this command's prints; the copy
        // from ToList is not changed by later runs.
        _output.Clear();
        // Splits only at the first space, so the argument keeps its own spaces: "slide Field of
        // view 0.5" gives slide and "Field of view 0.5". An empty command gives "" and reaches the
        // default case.
        var words = command.Trim().Split(' ', 2);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "key":
                // key and hold differ only in the flag they pass to Input.Press.
                Input.Press(Key(arg), true);
                break;
            case "hold":
                Input.Press(Key(arg), false);
                break;
            case "release":
                Input.Release(Key(arg));
                break;
            case "frames":
                // Runs one frame fewer than asked because every command ends with a frame: "frames
                // 5" runs 4 here and the fifth after the switch, and 0 or 1 still gives that one
                // frame.
                for (int i = 1; i < int.Parse(arg); i++)
                    Engine.Frame();
                break;
            case "look":
                Look(Find(arg));
                break;
            case "click":
                Click(Control(arg).Rect.center);
                break;
            case "slide":
                Slide(arg);
                break;
            case "type":
                foreach (char ch in arg)
                    Engine.QueueEvent(new Event { type = EventType.KeyDown, character = ch });
                break;
            case "drag":
                Drag(arg);
                break;
            case "admin":
                // "admin host" makes this peer the server with an empty admin list. "admin list"
                // makes it a non-server peer whose list holds only the local user. Any other word
                // leaves it neither.
                ZNet.instance.m_isServer = arg == "host";
                ZNet.instance.m_adminList.Clear();
                if (arg == "list")
                    ZNet.instance.m_adminList.Add(UserInfo.LocalUserId);
                break;
            case "chatfocus":
                Chat.instance.m_focus = arg == "on";
                break;
            case "health":
                var parts = arg.Split(' ');
                var c = Find(parts[0]).GetComponent<Character>();
                // The number is a fraction of max health: 0.5 on a body with 200 max sets 100, and
                // 0 kills it through SetHealth.
                c.SetHealth(c.GetMaxHealth() * Number(parts[1]));
                break;
            case "unload":
                ZNetScene.instance.Unload(Find(arg));
                break;
            case "show":
                break;
            default:
                throw new ArgumentException("unknown command: " + command);
        }
        Engine.Frame();
        // Printed after the frame, so the report shows what that frame changed and drew.
        if (words[0] == "show")
            Show();
        return _output.ToList();
    }

    public void Unload()
    {
        // Unity's bool check is false once the plug-in's object is destroyed, so a second call
        // does nothing.
        if (Plugin)
            UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
    }

    /// <summary>
    /// Enum.Parse needs the exact KeyCode name, case included, and throws on an unknown one.
    /// </summary>
    private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name);

    /// <summary>
    /// Invariant culture makes "0.5" parse the same whatever the machine's locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// The player and dead characters are left out. Fish and birds come from their own instance
    /// lists, and Unity's bool checks drop destroyed objects from all three.
    /// </summary>
    public static IEnumerable<GameObject> Creatures() =>
        Character.GetAllCharacters().Where(c => c && !(c is Player) && !c.IsDead()).Select(c => c.gameObject)
            .Concat(Fish.Instances.Where(f => f).Select(f => f.gameObject))
            .Concat(RandomFlyingBird.Instances.Where(b => b).Select(b => b.gameObject));

    public static string DisplayName(GameObject go)
    {
        var c = go.GetComponent<Character>();
        var fish = go.GetComponent<Fish>();
        string token = c ? c.m_name : fish ? fish.m_name : null;
        // Rich-text tags are stripped, so "<b>Neck</b>" becomes "Neck". An empty result, or one
        // starting with "[", falls back to the prefab name.
        string name = token == null ? "" : Regex.Replace(Localization.instance.Localize(token), "<[^>]+>", "");
        return name == "" || name.StartsWith("[") ? PrefabName(go) : name;
    }

    /// <summary>
    /// "Boar(Clone)" becomes "Boar".
    /// </summary>
    public static string PrefabName(GameObject go) => go.name.Replace("(Clone)", "");

    // The nearest live creature whose display or prefab name is the one given.
    public static GameObject Find(string name) =>
        Creatures().Where(go => DisplayName(go) == name || PrefabName(go) == name)
            .OrderBy(go => Vector3.Distance(go.transform.position, Player.m_localPlayer.transform.position))
            .FirstOrDefault() ?? throw new ArgumentException("no creature named " + name);

    private static void Look(GameObject target)
    {
        var player = Player.m_localPlayer;
        var c = target.GetComponent<Character>();
        // Characters are aimed at their centre point and fish and birds at their position. The ray
        // starts at the player's eye, and the camera follows only after the look is set.
        var point = c ? c.GetCenterPoint() : target.transform.position;
        player.SetLookDir((point - player.GetEyePoint()).normalized);
        GameCamera.instance.Follow();
    }

    // The control last drawn with that text in the last Repaint pass.
    private static GUIRecord Control(string text) =>
        GUI.Recorded.LastOrDefault(r => r.Text == text) ?? throw new ArgumentException("nothing drawn as " + text);

    private static void Click(Vector2 at)
    {
        // Both events use the same point, so the pair is a click without movement, handled in the
        // command's closing frame.
        Engine.QueueEvent(new Event { type = EventType.MouseDown, mousePosition = at });
        Engine.QueueEvent(new Event { type = EventType.MouseUp, mousePosition = at });
    }

    private static void Slide(string arg)
    {
        // After the last space is the fraction and before it the label: "Volume 0.25" on a slider
        // at x 100 and 200 wide clicks x 150. An argument without a space gives split -1, and
        // Substring throws.
        int split = arg.LastIndexOf(' ');
        var label = Control(arg.Substring(0, split));
        int index = GUI.Recorded.LastIndexOf(label);
        // Takes the first slider recorded after the label's own record; if none follows, First
        // throws.
        var slider = GUI.Recorded.Skip(index).First(r => r.Kind == "slider");
        Click(new Vector2(slider.Rect.x + slider.Rect.width * Number(arg.Substring(split + 1)), slider.Rect.center.y));
    }

    private static void Drag(string arg)
    {
        int split = arg.LastIndexOf(' ');
        var from = Control(arg.Substring(0, split)).Rect.center;
        // The drag is horizontal only: "Zoom 40" presses at the label's centre, moves 40 right and
        // releases there.
        var delta = new Vector2(Number(arg.Substring(split + 1)), 0f);
        Engine.QueueEvent(new Event { type = EventType.MouseDown, mousePosition = from });
        Engine.QueueEvent(new Event { type = EventType.MouseDrag, mousePosition = from + delta, delta = delta });
        Engine.QueueEvent(new Event { type = EventType.MouseUp, mousePosition = from + delta });
    }

    private static void Show()
    {
        var player = Player.m_localPlayer;
        if (player)
        {
            var zdo = player.GetComponent<ZNetView>().GetZDO();
            World.Print($"player at {player.transform.position} synced {zdo.GetPosition()} map-public {ZNet.instance.m_publicReferencePosition}" +
                        $" fly {player.InDebugFlyMode()} god {player.InGodMode()} ghost {player.InGhostMode()}" +
                        $" camera {GameCamera.instance.transform.forward} cursor {ZCursor.LockState}{(ZCursor.Visible ? " shown" : " hidden")}");
        }
        foreach (var go in Creatures())
        {
            var c = go.GetComponent<Character>();
            string stats = c ? $" level {c.GetLevel()} health {Mathf.CeilToInt(c.GetHealth())}/{Mathf.CeilToInt(c.GetMaxHealth())}" : "";
            // A bird counts as flying until its ZDO's landed flag is set; fish never fly.
            bool flying = c ? c.IsFlying() : go.GetComponent<RandomFlyingBird>() && !go.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_landed, false);
            // possessed is true only when this object is the player's m_attachBody.
            World.Print($"creature {DisplayName(go)} [{PrefabName(go)}]{stats} at {go.transform.position} flying {flying}" +
                        (c ? $" faction {c.m_faction}" : "") + $" possessed {player && player.m_attachBody == go}");
        }
        // A RenderTexture also prints its size and RenderedCount; any other texture prints as kind
        // and text.
        foreach (var r in GUI.Recorded.Where(r => r.Kind == "texture" || r.Text != ""))
            World.Print(r.Kind == "texture" && r.Texture is RenderTexture rt
                ? $"texture {r.Texture.name} {rt.width}x{rt.height} renderers {rt.RenderedCount}"
                : $"{r.Kind} {r.Text}");
    }
}
