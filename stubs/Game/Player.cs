// Stand-in for the game's local player, its input, camera, cursor, chat and UI flags (not the real
// game): the controller reads the keys into SetControls, the player walks or flies in debug fly,
// follows what it is attached to, picks up items near it and tells the hover creature; the camera
// follows the player and captures the cursor.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public GameObject m_visual;
    public Transform m_attachPoint;
    public GameObject m_attachBody;
    public float m_autoPickupRange = 2f;
    public float m_hoverDistance = 5f;
    public readonly List<string> m_pickedUp = new List<string>();
    private bool m_debugFly, m_godMode, m_ghostMode;
    private Vector3 m_flyDir;
    private Character m_hoverCreature;

    private void Update()
    {
        AutoPickup();
        m_hoverCreature = TakeInput() ? FindHoverCreature() : null;
    }

    protected override void FixedUpdate()
    {
        if (IsAttached())
        {
            if (m_attachPoint)
                transform.position = m_attachPoint.position;
            return;
        }
        if (m_debugFly)
        {
            transform.position += m_flyDir * m_flySpeed * Time.fixedDeltaTime;
            return;
        }
        base.FixedUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => PlayerController.GameHasInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attackHold, bool blockHold, bool secondaryAttackHold, bool jump, bool run)
    {
        Vector3 forward = GetLookDir();
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : transform.forward;
        Vector3 dir = forward * movedir.z + Vector3.Cross(Vector3.up, forward) * movedir.x;
        if (m_debugFly)
        {
            m_flyDir = dir + (jump || ZInput.GetButton("Jump") ? Vector3.up : Vector3.zero);
            return;
        }
        SetMoveDir(dir);
        SetRun(run);
        if (jump)
            Jump(false);
        if (attackHold && GetCurrentWeapon() != null)
            StartAttack(GetHoverCreature(), false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup()
    {
        foreach (var go in Engine.Objects.ToArray())
        {
            var drop = go.activeInHierarchy ? go.GetComponent<ItemDrop>() : null;
            if (drop && Vector3.Distance(go.transform.position, transform.position) <= m_autoPickupRange)
            {
                m_pickedUp.Add(go.name);
                UnityEngine.Object.Destroy(go);
            }
        }
    }

    // The creature the camera looks at within a few metres of the player.
    private Character FindHoverCreature()
    {
        if (!GameCamera.instance)
            return null;
        var cam = GameCamera.instance.transform;
        var hits = Physics.RaycastAll(cam.position, cam.forward, 50f, LayerMask.GetMask("character"), QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            var c = hit.collider.GetComponentInParent<Character>();
            if (c == this)
                continue;
            return c && Vector3.Distance(hit.point, transform.position) <= m_hoverDistance ? c : null;
        }
        return null;
    }

    public Character GetHoverCreature() => m_hoverCreature;
    public GameObject GetVisual() => m_visual;

    public void AttachStart(Transform attachPoint, GameObject body, bool hideWeapons, bool isBed, bool onShip, string anim, Vector3 offset)
    {
        m_attachPoint = attachPoint;
        m_attachBody = body;
        SetMoveDir(Vector3.zero);
        transform.position = attachPoint.position + offset;
    }

    public void AttachStop()
    {
        m_attachPoint = null;
        m_attachBody = null;
    }

    public bool IsAttached() => m_attachBody != null;
    public bool InDebugFlyMode() => m_debugFly;
    public bool InGodMode() => m_godMode;
    public bool InGhostMode() => m_ghostMode;
    public void SetGodMode(bool value) => m_godMode = value;
    public void SetGhostMode(bool value) => m_ghostMode = value;

    public void ToggleDebugFly()
    {
        m_debugFly = !m_debugFly;
        m_flyDir = Vector3.zero;
        SetMoveDir(Vector3.zero);
        Message(MessageHud.MessageType.TopLeft, "Debug fly: " + m_debugFly);
    }

    public void Message(MessageHud.MessageType type, string text) => World.Print("message: " + text);
}

// Reads the keys into the player's controls each fixed step, and joins the game at start.
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
        Player.m_localPlayer = m_character;
    }

    // Joining: the player's saved map setting, then the arrival shout.
    private void Start()
    {
        ZNet.instance.SetPublicReferencePosition(true);
        Chat.instance.SendText(Talker.Type.Shout, Localization.instance.Localize("$text_player_arrived"));
    }

    private void FixedUpdate()
    {
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false);
            return;
        }
        var move = new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward"));
        m_character.SetControls(move, ZInput.GetButton("Attack"), ZInput.GetButton("Block"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Jump"), ZInput.GetButton("Run"));
    }

    private static float Axis(string plus, string minus) => (ZInput.GetButton(plus) ? 1f : 0f) - (ZInput.GetButton(minus) ? 1f : 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => GameHasInput();

    internal static bool GameHasInput() =>
        !(Chat.instance && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !Minimap.InTextInput();
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Run", KeyCode.LeftShift },
        { "Attack", KeyCode.Mouse0 }, { "Block", KeyCode.Mouse1 }, { "SecondaryAttack", KeyCode.Mouse2 }
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKeyUp(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.scrollWheel;
}

// Follows the player from behind along its look direction; the wheel zooms.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    public float m_maxDistance = 6f;
    public float m_distance = 4f;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), 1f, m_maxDistance);
        Follow();
        UpdateMouseCapture();
    }

    public void Follow()
    {
        var player = Player.m_localPlayer;
        if (!player)
            return;
        Vector3 look = player.GetLookDir();
        transform.position = player.GetEyePoint() - look * m_distance;
        transform.rotation = Quaternion.LookRotation(look);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Hide();
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; private set; } = true;
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }
    public bool m_focus;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focus;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text) => World.Print("chat " + type + ": " + text);
}

public class Talker
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout
    }
}

// Replaces each $token by its translation; a token with none reads [token].
public class Localization
{
    public static Localization instance { get; set; }
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text) => Regex.Replace(text, @"\$[A-Za-z0-9_]+",
        m => m_translations.TryGetValue(m.Value.Substring(1), out var t) ? t : "[" + m.Value.Substring(1) + "]");
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class Menu
{
    public static bool IsVisible() => false;
}

public static class Minimap
{
    public static bool InTextInput() => false;
}

// No mist anywhere in this world.
public static class ParticleMist
{
    public static bool IsInMist(Vector3 position) => false;
}
