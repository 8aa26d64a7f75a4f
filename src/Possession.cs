/*
 * Lets the local player take over a creature. Start claims network ownership of the body, disables
 * its AI, saves the player's visual scale, god mode, ghost mode and camera distance, then seats
 * the hidden player on an attach point. Stop restores those saved values and clears every static
 * field, so only one body can be possessed at a time; calling Start while a possession is active
 * runs Stop first. While active, Update keeps ownership claimed and the AI off and refreshes aim,
 * and Drive turns camera-relative input into movement, facing and attacks, sending fish and birds
 * to CritterControl instead. Attacks are the creature's inventory weapons, with targeting,
 * cooldowns and block reasons taken from BossMechanics.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MorphMod
{
    /// <summary>
    /// Possession: own any creature. The body is network-owned so we drive it by hand
    /// while the player sits hidden on it. The possess key leaves it.
    ///
    /// Creatures with an inventory attack with their own weapons, with the creature's
    /// AI kept disabled and used only for targeting, charging and cooldowns.
    /// </summary>
    internal static class Possession
    {
        // A sleeping MonsterAI is woken through the same call it would make itself.
        private static readonly MethodInfo WakeupMethod = AccessTools.Method(typeof(MonsterAI), "Wakeup");
        /// <summary>
        /// Accessor for the monster AI's private static-target field, which PrepareCharacter sets
        /// to null so the AI keeps no static target while possessed.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStatic =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");

        /// <summary>
        /// The body and its components, cached by Start. _mob is null for fish and birds, which
        /// sends Drive, Stop, GetExitPosition and the HUD down their critter paths. _humanoid is
        /// non-null only when the Character is a Humanoid.
        /// </summary>
        private static GameObject _body;
        private static Character _mob;
        private static Humanoid _humanoid;
        private static Fish _fish;
        private static RandomFlyingBird _bird;
        private static ZNetView _bodyView;
        private static BaseAI _ai;
        /// <summary>
        /// The AI's enabled flag before possession, restored by Stop.
        /// </summary>
        private static bool _aiWasEnabled;
        /// <summary>
        /// When set, Stop despawns the body, but only if it is still alive.
        /// </summary>
        private static bool _despawnOnExit;
        /// <summary>
        /// Faction saved before PossessFightMonsters may change it, written back by Stop.
        /// </summary>
        private static Character.Faction _originalFaction;
        private static GameObject _attachPoint;
        /// <summary>
        /// Player and camera state saved by Start and restored by Stop.
        /// </summary>
        private static bool _prevGod, _prevGhost;
        private static Vector3 _prevVisualScale;
        private static float _prevCameraMaxDistance;

        /// <summary>
        /// Last seen held state of attack, block and secondary attack, used by Drive to tell a
        /// fresh press from a held button.
        /// </summary>
        private static readonly bool[] PrevMouse = new bool[3];
        /// <summary>
        /// Usable weapons, indexed by mouse button (0-2) and by number hotkey (0-8). Weapons that
        /// BossMechanics marks as flight toggles go to FlightToggles and never appear here.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Attacks = new List<ItemDrop.ItemData>();
        private static readonly List<ItemDrop.ItemData> FlightToggles = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Target and aim point chosen by UpdateAim; GetAimDirection prefers the target and falls
        /// back to the point.
        /// </summary>
        private static Character _aimTarget;
        private static Vector3 _aimPoint;
        private static string _charging;     // attack animation deliberately held open
        /// <summary>
        /// Time the current charge began; Update releases it once the attack is over and more than
        /// 0.5 s have passed.
        /// </summary>
        private static float _chargeStart;
        /// <summary>
        /// True for bosses that were already flying when possessed; one of the conditions in
        /// CanToggleFlight.
        /// </summary>
        private static bool _canFly;

        /// <summary>
        /// Set last in Start and cleared first in Stop, so Body and Mob return null outside a fully
        /// set-up possession.
        /// </summary>
        internal static bool IsActive { get; private set; }
        internal static bool IsBoss => IsActive && _mob && _mob.IsBoss();
        internal static GameObject Body { get { return IsActive ? _body : null; } }
        internal static Character Mob { get { return IsActive ? _mob : null; } }

        /// <summary>
        /// Matches only the body's own GameObject, not its children.
        /// </summary>
        internal static bool IsPossessed(GameObject go)
        {
            return IsActive && go && go == _body;
        }

        /// <summary>
        /// Compares the component's GameObject, so components on child objects of the body do not
        /// match.
        /// </summary>
        internal static bool IsPossessed(Component component)
        {
            return IsActive && component && component.gameObject == _body;
        }

        /// <summary>
        /// Returns with nothing changed when there is no local player or the body is invalid. A
        /// current possession is stopped before the ZNetView check, so a body without a valid view
        /// ends the old possession without starting a new one.
        /// </summary>
        internal static void Start(GameObject body, bool despawnOnExit)
        {
            var player = Player.m_localPlayer;
            if (!player || !MobUtils.IsValidBody(body))
                return;
            if (IsActive)
                Stop();

            var view = body.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
                return;

            // Claim the body so it and its AI follow the movement we drive.
            view.ClaimOwnership();

            // Leaves any current attachment and debug flight so that AttachStart begins from a
            // plain standing player.
            if (player.IsAttached())
                player.AttachStop();
            if (player.InDebugFlyMode())
                player.ToggleDebugFly();

            _body = body;
            _bodyView = view;
            _mob = body.GetComponent<Character>();
            _humanoid = _mob as Humanoid;
            _fish = body.GetComponent<Fish>();
            _bird = body.GetComponent<RandomFlyingBird>();
            _despawnOnExit = despawnOnExit;

            // Default height for fish and birds, which have no Character.
            float height = 0.5f;
            if (_mob)
            {
                _canFly = _mob.IsBoss() && _mob.IsFlying();

                PrepareCharacter(_mob);
                height = _mob.GetHeight();
            }

            // Raises the seat to height minus 1.2, never below the origin. For example, a height
            // of 4 puts it 2.8 up, and any height of 1.2 or less puts it at the body's origin.
            float sit = Mathf.Max(0f, height - 1.2f);
            // A child of the body, so the seated player moves with it. It is parented with local
            // values kept, then placed in world space.
            _attachPoint = new GameObject("MorphMod_PossessAttach");
            _attachPoint.transform.SetParent(body.transform, false);
            _attachPoint.transform.position = body.transform.position + Vector3.up * sit;
            _attachPoint.transform.rotation = body.transform.rotation;

            player.AttachStart(_attachPoint.transform, body, true, false, false, "attach_chair", Vector3.zero);

            // Hides the player by scaling the visual to zero; the previous scale is kept for Stop.
            var visual = player.GetVisual();
            if (visual)
            {
                _prevVisualScale = visual.transform.localScale;
                visual.transform.localScale = Vector3.zero;
            }

            _prevGod = player.InGodMode();
            _prevGhost = player.InGhostMode();
            player.SetGodMode(true);
            player.SetGhostMode(true);

            if (GameCamera.instance)
            {
                // Widens the camera range to at least height × 2.5 + 4 and never narrows it. A
                // height of 4 gives 14.
                _prevCameraMaxDistance = GameCamera.instance.m_maxDistance;
                GameCamera.instance.m_maxDistance = Mathf.Max(_prevCameraMaxDistance, height * 2.5f + 4f);
            }

            // The attack lists are built before IsActive is set, so nothing sees an active
            // possession with stale lists; RefreshNetworkHiding then runs with IsActive already
            // true.
            CritterControl.Reset();
            RefreshAttacks();
            IsActive = true;
            MorphModPlugin.RefreshNetworkHiding();
            MorphModPlugin.Message((IsBoss ? "Possessed boss: " : "Possessed: ") + MobUtils.DisplayName(body));
        }

        /// <summary>
        /// Wakes a sleeping monster, clears its targets, forces its alert animation and disables
        /// the AI. The previous enabled flag and faction are saved so Stop can restore them.
        /// </summary>
        private static void PrepareCharacter(Character mob)
        {
            _ai = mob.GetComponent<BaseAI>();
            if (_ai)
            {
                if (_ai is MonsterAI monster)
                {
                    if (monster.IsSleeping())
                        WakeupMethod?.Invoke(monster, null);
                    BossMechanics.SetTarget(monster, null);
                    TargetStatic(monster) = null;
                    mob.GetZAnim()?.SetBool("alert", true);
                }
                _aiWasEnabled = _ai.enabled;
                _ai.enabled = false;
            }

            _originalFaction = mob.m_faction;
            // Moves the creature to the Players faction only when the PossessFightMonsters setting
            // is on.
            if (MorphModPlugin.PossessFightMonsters.Value)
                mob.m_faction = Character.Faction.Players;

            // Clears whatever movement the AI last set, so the body stands still until Drive moves
            // it.
            mob.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// IsActive is cleared first, so any nested call to Stop returns early. Changes to the body
        /// happen only while it is alive; player and camera state are restored in every case.
        /// </summary>
        internal static void Stop()
        {
            if (!IsActive)
                return;
            IsActive = false;

            GameObject body = _body;
            // Taken before anything is undone; it decides the restore steps, the despawn and the
            // final message.
            bool alive = IsBodyAlive();

            if (alive && _mob)
            {
                _mob.SetMoveDir(Vector3.zero);
                _mob.m_faction = _originalFaction;
                if (_ai)
                {
                    // The held charge is released while the AI is still disabled, before its
                    // enabled flag is restored.
                    StopCharge();
                    BossMechanics.SetTarget(_ai, null);
                    // Replaces the forced alert animation with the AI's real alert state.
                    _mob.GetZAnim()?.SetBool("alert", _ai.IsAlerted());
                    _ai.enabled = _aiWasEnabled;
                }
            }

            var player = Player.m_localPlayer;
            if (player)
            {
                player.AttachStop();
                if (body)
                {
                    player.transform.position = GetExitPosition(body);
                    // Makes physics see the teleported player at once rather than at the next
                    // simulation step.
                    Physics.SyncTransforms();
                }
                var visual = player.GetVisual();
                if (visual)
                    visual.transform.localScale = _prevVisualScale;
                player.SetGodMode(_prevGod);
                player.SetGhostMode(_prevGhost);
            }

            // Restores only a positive saved distance. If there was no camera at Start, the value
            // left from an earlier possession or zero is checked here.
            if (GameCamera.instance && _prevCameraMaxDistance > 0f)
                GameCamera.instance.m_maxDistance = _prevCameraMaxDistance;

            if (_attachPoint)
                UnityEngine.Object.Destroy(_attachPoint);

            // A dead or invalid body is not despawned.
            if (alive && _despawnOnExit)
                MobUtils.Despawn(body);

            _body = null;
            _mob = null;
            _humanoid = null;
            _fish = null;
            _bird = null;
            _bodyView = null;
            _ai = null;
            _attachPoint = null;
            _aimTarget = null;
            _charging = null;
            Attacks.Clear();
            FlightToggles.Clear();
            _canFly = false;
            CritterControl.Reset();

            string msg = alive ? "Possession ended" : "Your creature was killed";
            // After possession, invisibility is turned on only when the setting asks for it,
            // invisibility is off and the player is an admin.
            if (MorphModPlugin.StayInvisibleAfterPossession.Value && !MorphModPlugin.Invisible && MorphModPlugin.IsAdmin())
            {
                MorphModPlugin.Invisible = true;
                msg += ", invisibility ON";
            }
            MorphModPlugin.RefreshNetworkHiding();
            MorphModPlugin.Message(msg);
        }

        /// <summary>
        /// False when the body or its view is gone or the view is invalid. A body with no Character
        /// counts as alive while its view is valid.
        /// </summary>
        private static bool IsBodyAlive()
        {
            if (!_body || !_bodyView || !_bodyView.IsValid())
                return false;
            return !_mob || !_mob.IsDead();
        }

        /// <summary>
        /// Places the player behind the body by its radius plus 1 and 0.5 up. With the 0.3 default
        /// radius, that is 1.3 behind. Fish exits are lifted to at least water level. Flyer exits
        /// go 0.5 above the higher of the solid ground and the water, so the player is not left in
        /// the air.
        /// </summary>
        private static Vector3 GetExitPosition(GameObject body)
        {
            float radius = _mob ? _mob.GetRadius() : 0.3f;
            var pos = body.transform.position - body.transform.forward * (radius + 1f) + Vector3.up * 0.5f;

            bool flyer = _bird || (_mob && _mob.IsFlying());
            if (_fish)
                pos.y = Mathf.Max(pos.y, ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : pos.y);
            else if (flyer && ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(pos, out float height, 1000))
                pos.y = Mathf.Max(height, ZoneSystem.instance.m_waterLevel) + 0.5f;
            return pos;
        }

        /// <summary>
        /// Ends the possession when the local player is gone or the body is dead. Otherwise it puts
        /// ownership and the disabled AI back in place on every call.
        /// </summary>
        internal static void Update()
        {
            if (!IsActive)
                return;

            if (!Player.m_localPlayer || !IsBodyAlive())
            {
                Stop();
                return;
            }

            // Something may have transferred ownership back to the server.
            if (!_bodyView.IsOwner())
                _bodyView.ClaimOwnership();

            // Disables the AI again if something re-enabled it.
            if (_ai && _ai.enabled)
                _ai.enabled = false;

            // Rescans the inventory on every call while no attack has been found, so weapons that
            // appear after Start are picked up.
            if (_humanoid && Attacks.Count == 0)
                RefreshAttacks();

            if (_mob && _ai)
            {
                BossMechanics.Regenerate(_ai, Time.deltaTime);
                UpdateAim();

                // Release a held charge a moment after the attack is over.
                if (_charging != null && !_mob.InAttack() && Time.time - _chargeStart > 0.5f)
                    StopCharge();
            }
        }

        /// <summary>
        /// Uses the character that BossMechanics finds under the aim, otherwise an aim-assist pick
        /// within the configured angle and 80 units. The result, which may be null, is handed to
        /// the AI so its targeting follows the player's aim.
        /// </summary>
        private static void UpdateAim()
        {
            if (!GameCamera.instance)
                return;
            _aimPoint = BossMechanics.GetAimPoint(_mob, out Character aimed);
            if (!aimed)
                aimed = BossMechanics.FindAimAssistTarget(_mob, MorphModPlugin.AimAssistAngle.Value, 80f);
            _aimTarget = aimed;
            BossMechanics.SetTarget(_ai, _aimTarget);
        }

        /// <summary>
        /// Camera-relative movement. Flying creatures also move along the camera
        /// forward, so aiming up or down climbs and dives.
        /// </summary>
        internal static void Drive(Vector3 input, bool attackHold, bool blockHold, bool secondaryAttackHold,
            bool jump, bool run)
        {
            if (!_body)
                return;

            // The flat forward drops the camera's pitch. When the camera points almost straight up
            // or down, the body's forward is used so that Normalize does not return zero.
            var aimForward = GetAimForward();
            Vector3 flat = aimForward;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.0001f)
                flat = _body.transform.forward;
            flat.Normalize();

            // Right-hand horizontal vector in Unity's left-handed space. A flat forward of (0,0,1)
            // gives (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, flat);
            // Held Jump and Crouch give vertical motion here, separate from the jump argument used
            // for take-off and jumping.
            bool jumpHeld = ZInput.GetButton("Jump");
            bool crouchHeld = ZInput.GetButton("Crouch");

            if (!_mob)
            {
                // Fish and bird: simple camera-relative input.
                Vector3 critterDir = input.z * aimForward + input.x * right;
                if (jumpHeld)
                    critterDir += Vector3.up;
                if (crouchHeld)
                    critterDir -= Vector3.up;
                // Keeps combined input at unit length. For example, forward plus up has length
                // 1.41 and is normalized to 1.
                if (critterDir.magnitude > 1f)
                    critterDir.Normalize();
                CritterControl.SetInput(critterDir, run, crouchHeld);
                return;
            }

            // A successful take-off uses up the jump, so the creature does not also jump. Holding
            // Crouch while flying tries to land on every call.
            if (jump && !_mob.IsFlying() && TryToggleFlight(true))
                jump = false;
            else if (crouchHeld && _mob.IsFlying())
                TryToggleFlight(false);

            // Read again because TryToggleFlight may have just changed it.
            bool flying = _mob.IsFlying();
            Vector3 dir;
            if (flying)
            {
                dir = input.z * aimForward + input.x * right;
                if (jumpHeld)
                    dir += Vector3.up;
                if (crouchHeld)
                    dir -= Vector3.up;
            }
            else
            {
                // Ground movement uses the flat forward, so camera pitch does not slow the
                // creature.
                dir = input.z * flat + input.x * right;
            }
            if (dir.magnitude > 1f)
                dir.Normalize();
            _mob.SetMoveDir(dir);
            _mob.SetRun(run);

            // Ground creatures can jump too.
            if (jump && !flying && _mob.m_jumpForce > 0f)
                _mob.Jump(false);

            // Picks the first held button in the order attack, block, secondary as attack index 0,
            // 1 or 2; holding block and secondary together picks 1. pressed is true only on the
            // call where that button went down. All three previous states are updated either way.
            bool[] mouse = { attackHold, blockHold, secondaryAttackHold };
            int pressedIndex = -1;
            bool pressed = false;
            for (int i = 0; i < mouse.Length; i++)
            {
                if (pressedIndex < 0 && mouse[i])
                {
                    pressedIndex = i;
                    pressed = !PrevMouse[i];
                }
                PrevMouse[i] = mouse[i];
            }
            // Runs on every call while a button is held; pressed only decides whether block and
            // cooldown messages are shown.
            if (pressedIndex >= 0)
                TryAttack(pressedIndex, pressed);

            var aim = GetAimDirection();
            // Turns at once toward the aim while attacking or holding a button. Otherwise the
            // creature faces its movement, flattened on the ground, and keeps its heading when
            // nearly still.
            if ((_humanoid && _humanoid.InAttack()) || pressedIndex >= 0)
                _mob.SetLookDir(aim, 0f);
            else if (dir.sqrMagnitude > 0.01f)
            {
                var moveLook = dir;
                if (!flying)
                    moveLook.y = 0f;
                _mob.SetLookDir(moveLook);
            }
        }

        /// <summary>
        /// Number keys 1-9 map to attack indexes 0-8 and always count as a fresh press. Only
        /// humanoids have attacks.
        /// </summary>
        internal static void UpdateAttackHotkeys()
        {
            if (!IsActive || !_humanoid)
                return;
            for (int i = 0; i < 9; i++)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1 + i))
                    TryAttack(i, true);
            }
        }

        /// <summary>
        /// Out-of-range indexes and calls during an attack do nothing. Block reasons and cooldowns
        /// are reported only on a fresh press, so a held button does not repeat the message.
        /// </summary>
        private static void TryAttack(int index, bool pressed)
        {
            if (!_humanoid || index < 0 || index >= Attacks.Count)
                return;
            if (_humanoid.InAttack())
                return;

            var item = Attacks[index];
            string blocked = BossMechanics.BlockReason(_mob, _ai, item);
            if (blocked != null)
            {
                if (pressed)
                    MorphModPlugin.Message(AttackName(item) + ": " + blocked);
                return;
            }

            float cooldown = BossMechanics.CooldownLeft(_humanoid, _ai, item);
            if (cooldown > 0f)
            {
                if (pressed)
                    MorphModPlugin.Message(AttackName(item) + ": " + cooldown.ToString("0.0") + " s");
                return;
            }

            var aim = GetAimDirection();
            var flatAim = new Vector3(aim.x, 0f, aim.z);
            // Snaps the body to the aim's horizontal heading; an aim pointing straight up or down
            // leaves the rotation unchanged.
            if (flatAim.sqrMagnitude > 0.0001f)
                _mob.transform.rotation = Quaternion.LookRotation(flatAim.normalized);
            _mob.SetLookDir(aim, 0f);

            if (_humanoid.GetCurrentWeapon() != item)
                _humanoid.EquipItem(item, false);

            // A charged attack needs its animation held open until it comes out.
            string charge = item.m_shared.m_attack?.m_chargeAnimationBool;
            // Starts a charge only when it differs from the current one, stopping the old charge
            // first.
            if (_ai && !string.IsNullOrEmpty(charge) && _charging != charge)
            {
                StopCharge();
                _ai.ChargeStart(charge);
                _charging = charge;
                _chargeStart = Time.time;
            }

            // Enemy-targeted weapons aim at the current target, which may be null; other weapons
            // target the creature itself.
            var target = item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy
                ? _aimTarget
                : _mob;
            _humanoid.StartAttack(target, false);
        }

        /// <summary>
        /// Flight can be toggled by a boss that was flying at Start, by any flight-toggle weapon,
        /// or by an AI with random flight.
        /// </summary>
        internal static bool CanToggleFlight => _mob && (_canFly || FlightToggles.Count > 0 || (_ai && _ai.m_randomFly));

        /// <summary>
        /// Space takes off, holding Ctrl near the ground lands.
        /// Returns false when there is nothing to do so plain jump still works.
        /// </summary>
        private static bool TryToggleFlight(bool takeOff)
        {
            // Refuses during an attack or a stagger. In that case Drive falls through to an
            // ordinary jump or to no landing.
            if (!CanToggleFlight || _mob.InAttack() || _mob.IsStaggering())
                return false;

            // Use a real take-off or landing animation when the creature has one.
            if (_humanoid)
            {
                // Uses the first flight-toggle weapon that the AI allows, that is off cooldown and
                // that starts an attack, for both take-off and landing.
                foreach (var attack in FlightToggles)
                {
                    if (_ai && !_ai.CanUseAttack(attack))
                        continue;
                    if (BossMechanics.CooldownLeft(_humanoid, _ai, attack) > 0f)
                        continue;

                    if (_humanoid.GetCurrentWeapon() != attack)
                        _humanoid.EquipItem(attack, false);
                    if (_humanoid.StartAttack(null, false))
                    {
                        if (takeOff)
                            BossMechanics.OnTakeOff();
                        return true;
                    }
                }
            }

            // Without a usable toggle animation, take-off is always direct. Landing happens only
            // below the AI's landing altitude, and otherwise returns false.
            if (takeOff)
            {
                _mob.TakeOff();
                BossMechanics.OnTakeOff();
                return true;
            }

            if (BossMechanics.GetAltitude(_mob) < BossMechanics.LandAltitude(_ai))
            {
                _mob.Land();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Calling it with no active charge does nothing.
        /// </summary>
        private static void StopCharge()
        {
            if (_charging == null)
                return;
            if (_ai)
                _ai.ChargeStop();
            _charging = null;
        }

        /// <summary>
        /// Where the camera points. Falls back to the player's look
        /// direction while there is no camera.
        /// </summary>
        internal static Vector3 GetAimForward()
        {
            // Returns world forward when there is neither a camera nor a local player.
            if (GameCamera.instance)
                return GameCamera.instance.transform.forward;
            if (!Player.m_localPlayer)
                return Vector3.forward;
            return Player.m_localPlayer.GetLookDir();
        }

        /// <summary>
        /// Aims from the eye point to the target, or to the aim point. It falls back to the camera
        /// forward when the target is under 1 unit away or not in front of the camera (dot product
        /// ≤ 0); a target 0.8 units away uses the camera forward.
        /// </summary>
        private static Vector3 GetAimDirection()
        {
            Vector3 aimForward = GetAimForward();
            if (!_mob || !_ai || !GameCamera.instance)
                return aimForward;

            var origin = _mob.GetEyePoint();
            var target = _aimTarget ? _aimTarget.GetCenterPoint() : _aimPoint;
            var to = target - origin;
            if (to.sqrMagnitude < 1f || Vector3.Dot(to, aimForward) <= 0f)
                return aimForward;
            return to.normalized;
        }

        /// <summary>
        /// Keeps only weapons with a primary attack, in the inventory's item order, and that order
        /// sets the mouse and hotkey mapping.
        /// </summary>
        private static void RefreshAttacks()
        {
            Attacks.Clear();
            FlightToggles.Clear();
            if (!_humanoid || _humanoid.GetInventory() == null)
                return;

            foreach (var item in _humanoid.GetInventory().GetAllItems())
            {
                if (item == null || !item.IsWeapon() || !item.HavePrimaryAttack())
                    continue;
                (BossMechanics.TogglesFlight(item) ? FlightToggles : Attacks).Add(item);
            }
        }

        /// <summary>
        /// Uses the drop prefab's name, or "attack", when the localized name is empty or still
        /// begins with $ or [.
        /// </summary>
        private static string AttackName(ItemDrop.ItemData item)
        {
            string name = MobUtils.Localize(item.m_shared.m_name);
            if (string.IsNullOrEmpty(name) || name.StartsWith("$") || name.StartsWith("["))
                name = item.m_dropPrefab ? item.m_dropPrefab.name : "attack";
            return name;
        }

        /// <summary>
        /// Draws a rich-text box 20 px from the left and 35% down the screen, sized to its content
        /// plus 4 × 2 px. It shows the name, boss tag, stars, health, target, attack rows with
        /// readiness, and control hints.
        /// </summary>
        internal static void DrawHud()
        {
            if (!IsActive || !_body)
                return;

            // Styles must be set up before Styles.Hud is read.
            Styles.Ensure();
            var style = Styles.Hud;
            var sb = new StringBuilder();
            sb.Append("<b><color=").Append(IsBoss ? Styles.BossHex : Styles.AccentHex)
                .Append(">").Append(MobUtils.DisplayName(_body)).Append("</color></b>");

            if (_mob)
            {
                if (_mob.IsBoss())
                    sb.Append("  <color=" + Styles.BossHex + ">BOSS</color>");
                // One star per level above 1, so a level 3 creature shows two.
                int stars = Mathf.Max(0, _mob.GetLevel() - 1);
                if (stars > 0)
                    sb.Append("  <color=" + Styles.AccentHex + ">").Append(new string('★', stars)).Append("</color>");

                sb.Append("\n<color=" + Styles.BossHex + ">HP</color>  ")
                    .Append(Mathf.CeilToInt(_mob.GetHealth())).Append(" / ")
                    .Append(Mathf.CeilToInt(_mob.GetMaxHealth()))
                    .Append("  (").Append(Mathf.RoundToInt(_mob.GetHealthPercentage() * 100f)).Append("%)");

                if (_aimTarget)
                    sb.Append("\n<color=#8E8E96>Target</color>  ").Append(MobUtils.DisplayName(_aimTarget.gameObject));

                if (Attacks.Count == 0)
                    sb.Append("\nNo attacks");
                else
                {
                    string[] keys = { "LMB", "RMB", "MMB" };
                    // Lists at most nine attacks to match the number hotkeys; only the first three
                    // also name a mouse button.
                    for (int i = 0; i < Attacks.Count && i < 9; i++)
                    {
                        var item = Attacks[i];
                        string blocked = BossMechanics.BlockReason(_mob, _ai, item);
                        float cooldown = _humanoid ? BossMechanics.CooldownLeft(_humanoid, _ai, item) : 0f;
                        bool ready = blocked == null && cooldown <= 0f;

                        sb.Append("\n<color=" + Styles.AccentHex + ">").Append(i + 1);
                        if (i < keys.Length)
                            sb.Append(" · ").Append(keys[i]);
                        sb.Append("</color>  ");
                        // Bright text when the attack is ready, grey when it is blocked or on
                        // cooldown; a block reason is shown instead of a cooldown.
                        sb.Append(ready ? "<color=#F2F2F5>" : "<color=#5E5E66>")
                            .Append(AttackName(item)).Append("</color>");
                        if (blocked != null)
                            sb.Append("  <color=" + Styles.BossHex + ">").Append(blocked).Append("</color>");
                        else if (cooldown > 0f)
                            sb.Append("  <color=#8E8E96>").Append(cooldown.ToString("0.0")).Append(" s</color>");
                    }
                }

                if (CanToggleFlight)
                    sb.Append(_mob.IsFlying()
                        ? "\n<size=12><color=#8E8E96>Space up, hold Ctrl to descend and land</color></size>"
                        : "\n<size=12><color=#8E8E96>Space — take off</color></size>");
            }
            else if (_fish)
                sb.Append("\nWASD swim, Space up, Ctrl down, Shift fast");
            else if (_bird)
            {
                sb.Append("\nWASD fly, Space up, Ctrl down, Shift fast");
                sb.Append("\nHold Ctrl near the ground to land");
            }

            // The leave hint appears for every kind of body and shows the configured possess key.
            sb.Append("\n<size=12><color=#8E8E96>").Append(MorphModPlugin.PossessKey.Value)
                .Append(" — leave creature</color></size>");

            var content = new GUIContent(sb.ToString());
            var size = style.CalcSize(content);
            GUI.Box(new Rect(20, Screen.height * 0.35f, size.x + 4, size.y + 2), content, style);
        }
    }
}
