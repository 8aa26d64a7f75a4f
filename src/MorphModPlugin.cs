/*
 * A BepInEx plugin that binds the settings, applies every Harmony patch in its assembly and drives
 * the mod each frame. Update ends possession and clears invisibility when there is no network
 * session. Otherwise it ticks previews and possession, takes invisibility and possession away from
 * non-admins, and handles the menu, invisibility, fly and possess hotkeys while no chat, console,
 * text box or menu has focus. Invisibility is a static flag, and RefreshNetworkHiding pushes it to
 * the public map position and the player's transform sync.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MorphMod;

[BepInPlugin(Guid, Name, Version)]
public class MorphModPlugin : BaseUnityPlugin
{
    public const string Guid = "morphmod";
    public const string Name = "MorphMod";
    public const string Version = "2.0.0";

    internal static ConfigEntry<KeyboardShortcut> ToggleKey;
    internal static ConfigEntry<KeyboardShortcut> FlyKey;
    internal static ConfigEntry<KeyboardShortcut> PossessKey;
    internal static ConfigEntry<KeyboardShortcut> MenuKey;
    internal static ConfigEntry<bool> HideFromMap;
    internal static ConfigEntry<bool> SuppressArrivalMessage;
    internal static ConfigEntry<float> HiddenDepth;
    internal static ConfigEntry<bool> PossessFightMonsters;
    internal static ConfigEntry<float> PossessTargetRange;
    internal static ConfigEntry<bool> StayInvisibleAfterPossession;
    internal static ConfigEntry<bool> AllowBosses;
    internal static ConfigEntry<bool> RespectAttackConditions;
    internal static ConfigEntry<float> AttackCooldownScale;
    internal static ConfigEntry<float> AimAssistAngle;

    /// <summary>
    /// Read by HidePlayerOnNetwork and HidePlayerOnMap. Change it through SetInvisible so network
    /// hiding is refreshed at the same time.
    /// </summary>
    internal static bool Invisible;

    private Harmony _harmony;
    private static ManualLogSource _log;
    private bool _previewsLive;

    /// <summary>
    /// Possession hides the player on the network whether or not Invisible is set.
    /// </summary>
    internal static bool HidePlayerOnNetwork => Invisible || Possession.IsActive;

    /// <summary>
    /// Evaluates as (Invisible and HideFromMap) or possession, so possession always hides the map
    /// position.
    /// </summary>
    internal static bool HidePlayerOnMap => Invisible && HideFromMap.Value || Possession.IsActive;

    private void Awake()
    {
        ToggleKey = Config.Bind("Keys", "ToggleKey", new KeyboardShortcut(KeyCode.Insert), "Toggle invisibility (server admin or host only).");
        FlyKey = Config.Bind("Keys", "FlyKey", new KeyboardShortcut(KeyCode.Home), "Toggle flying (server admin or host only).");
        PossessKey = Config.Bind("Keys", "PossessKey", new KeyboardShortcut(KeyCode.End),
            "Possess the creature you are looking at, or leave it (server admin or host only).");
        MenuKey = Config.Bind("Keys", "MenuKey", new KeyboardShortcut(KeyCode.F7), "Open or close the creature spawn menu (server admin or host only).");
        HideFromMap = Config.Bind("General", "HideFromMap", true, "Hide your position on other players' maps while invisible.");
        SuppressArrivalMessage = Config.Bind("General", "SuppressArrivalMessage", true,
            "Do not send the \"I have arrived!\" message when joining a server.");
        HiddenDepth = Config.Bind("Advanced", "HiddenDepth", -3000f, "Height (Y) at which other players see you while you are invisible.");
        PossessFightMonsters = Config.Bind("Possession", "FightMonsters", false,
            "The possessed creature fights for the players' side: it attacks monsters instead of players.");
        PossessTargetRange = Config.Bind("Possession", "TargetRange", 40f, "Maximum distance for picking a creature by looking at it.");
        StayInvisibleAfterPossession = Config.Bind("Possession", "StayInvisibleAfterPossession", true,
            "Turn invisibility on when possession ends, including when the possessed creature is killed.");
        AllowBosses = Config.Bind("Bosses", "AllowBosses", true, "Bosses can be spawned and possessed, including Become from the menu.");
        RespectAttackConditions = Config.Bind("Bosses", "RespectAttackConditions", true,
            "Attacks follow the same rules as for the AI: health phases, flying or ground only, in water, dungeon or mist only.");
        AttackCooldownScale = Config.Bind("Bosses", "AttackCooldownScale", 1f,
            "Multiplier for the AI attack cooldowns. 1 = as in vanilla, 0 = no cooldowns.");
        AimAssistAngle = Config.Bind("Bosses", "AimAssistAngle", 8f,
            "Enemies within this angle of the crosshair become the attack target, so homing attacks and projectiles aim at them as they do for the AI. 0 = off.");
        _log = Logger;
        _harmony = new Harmony(Guid);
        // Settings are bound before patching, so every entry exists by the time a patched method
        // runs.
        _harmony.PatchAll(typeof(MorphModPlugin).Assembly);
    }

    private void OnDestroy()
    {
        // Removes this plugin's patches and releases previews when the plugin object is destroyed.
        _harmony?.UnpatchSelf();
        MobPreview.ReleaseAll();
    }

    private void Update()
    {
        // With no network session, possession ends, invisibility is reset and previews are
        // released once, guarded by _previewsLive.
        if (!ZNet.instance)
        {
            Possession.Stop();
            Invisible = false;
            if (_previewsLive)
            {
                MobPreview.ReleaseAll();
                _previewsLive = false;
            }
            return;
        }

        _previewsLive = true;
        MobPreview.Update();
        Possession.Update();

        // Checked every frame, so losing admin rights mid-session turns off invisibility and ends
        // possession.
        if (!IsAdmin())
        {
            if (Invisible)
                SetInvisible(false);
            if (Possession.IsActive)
                Possession.Stop();
        }

        // Closing an open menu needs neither the input check nor admin rights; opening it needs
        // both.
        if (MenuKey.Value.IsDown() && (MobMenu.IsOpen || CanTakeInput()) && (MobMenu.IsOpen || RequireAdmin()))
            MobMenu.Toggle();

        // While the menu is open or text input has focus, the remaining hotkeys, including the
        // attack hotkeys, are ignored.
        if (MobMenu.IsOpen || !CanTakeInput())
            return;

        // Turning invisibility off is always allowed; turning it on requires admin rights and
        // otherwise shows a message.
        if (ToggleKey.Value.IsDown() && (Invisible || RequireAdmin()))
            SetInvisible(!Invisible);
        if (FlyKey.Value.IsDown())
            ToggleFly();
        if (PossessKey.Value.IsDown())
        {
            // Leaving possession needs no admin check; only starting one does.
            if (Possession.IsActive)
                Possession.Stop();
            else if (RequireAdmin())
            {
                var target = MobUtils.FindLookTarget(PossessTargetRange.Value);
                if (target)
                    Possession.Start(target, false);
                else
                    Message("Look at a creature to possess it");
            }
        }

        Possession.UpdateAttackHotkeys();
    }

    private void OnGUI()
    {
        Possession.DrawHud();
        MobMenu.Draw();
    }

    private static bool CanTakeInput()
    {
        if (Chat.instance && Chat.instance.HasFocus())
            return false;
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
            return false;
        if (Minimap.InTextInput())
            return false;
        return true;
    }

    internal static bool IsAdmin()
    {
        if (!ZNet.instance)
            return false;
        // If the host check fails, the local user id is compared as a string against the server's
        // admin list.
        if (ZNet.instance.LocalPlayerIsAdminOrHost())
            return true;
        var userId = UserInfo.GetLocalUser().UserId;
        var list = ZNet.instance.GetAdminList();
        // An invalid user id or a missing list means no admin rights.
        return userId.IsValid && list != null && list.Contains(userId.m_userID.ToString());
    }

    internal static bool RequireAdmin()
    {
        if (IsAdmin())
            return true;
        Message("Only available to the server admin or host");
        return false;
    }

    internal static void LogWarning(string text)
    {
        _log?.LogWarning(text);
    }

    internal static void Message(string text)
    {
        if (Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
    }

    private static void ToggleFly()
    {
        var player = Player.m_localPlayer;
        // Flying cannot be toggled while possessing. The admin check comes last, so the denial
        // message appears only when a player exists and is not possessing.
        if (!player || Possession.IsActive || !RequireAdmin())
            return;
        player.ToggleDebugFly();
    }

    internal static void SetInvisible(bool value)
    {
        // The flag is set before refreshing, because RefreshNetworkHiding reads
        // HidePlayerOnNetwork.
        Invisible = value;
        RefreshNetworkHiding();
        Message(value ? "Invisibility: ON" : "Invisibility: OFF");
    }

    internal static void RefreshNetworkHiding()
    {
        // The public reference position is refreshed even when no local player exists yet.
        if (ZNet.instance)
            ZNet.instance.SetPublicReferencePosition(MapPatches.WantedPublic);
        var player = Player.m_localPlayer;
        if (!player)
            return;
        var zsync = player.GetComponent<ZSyncTransform>();
        if (!zsync)
            return;
        // When hidden, the transform sync is switched to hidden mode. Otherwise its caches are
        // reset and the true position is sent at once.
        if (HidePlayerOnNetwork)
            SyncPatches.ApplyHidden(zsync);
        else
        {
            SyncPatches.ResetCaches(zsync);
            zsync.SyncNow();
        }
    }
}
