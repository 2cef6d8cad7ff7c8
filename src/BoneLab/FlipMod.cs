/*
 * Turns a game jump, made while both hands swing the same way, into a 360-degree spin of the view
 * around a chosen pivot. Optionally the physics body turns with the view, and the flip is shared
 * with other players when LabFusion is loaded. OnUpdate samples the hands into a short
 * time-stamped queue while idle and advances the view angle while flipping. OnFixedUpdate consumes
 * the jump flags set by the Harmony postfix or the A-button edge, then runs TryStartFlip and
 * StartFlip, and drives launch, body spin, kicks and landing detection until FinishFlip. The
 * rotation is applied just before rendering and undone at the start of Update and at the end of
 * the frame, so game logic and physics see the real transforms. The _flipping flag is shared by
 * both loops and decides which path each takes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace BackFlip
{
    /// <summary>
    /// Front/back flip mod: a jump made while swinging both hands turns into a flip.
    /// The view is spun around a pivot, the physics body can follow it, and everything
    /// is restored after landing.
    /// </summary>
    public class FlipMod : MelonMod
    {
        /// <summary>
        /// Preferences category holding every entry below; Save writes the whole category to file
        /// after any single change.
        /// </summary>
        private MelonPreferences_Category _cat;
        private MelonPreferences_Entry<bool> _enabled;
        private MelonPreferences_Entry<bool> _invert;
        private MelonPreferences_Entry<bool> _debug;
        private MelonPreferences_Entry<bool> _kicks;
        private MelonPreferences_Entry<bool> _flipFromClimb;
        private MelonPreferences_Entry<bool> _bodyFollow;
        private MelonPreferences_Entry<bool> _sounds;
        private MelonPreferences_Entry<bool> _haptics;
        private MelonPreferences_Entry<float> _minHandSpeed;
        private MelonPreferences_Entry<float> _handMult;
        private MelonPreferences_Entry<float> _jumpPower;
        private MelonPreferences_Entry<float> _spinSpeed;
        private MelonPreferences_Entry<float> _travel;
        private MelonPreferences_Entry<float> _kickFootSpeed;
        private MelonPreferences_Entry<float> _kickForce;
        private MelonPreferences_Entry<float> _kickDamage;
        private MelonPreferences_Entry<float> _recoverTime;
        private MelonPreferences_Entry<float> _volume;
        private MelonPreferences_Entry<FlipPivot> _pivot;
        /// <summary>
        /// Stamp of the last preference migration applied in OnInitializeMelon; files below 9 get
        /// migrated once.
        /// </summary>
        private MelonPreferences_Entry<int> _configVersion;
        /// <summary>
        /// Physics rig bodies gathered by CacheBodies at each flip start and read by
        /// AverageVelocity and ApplyLaunch; emptied by ResetState.
        /// </summary>
        private readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        private readonly ViewRotator _view = new ViewRotator();
        private readonly BodyFlipper _body = new BodyFlipper();
        private readonly FlipAudio _audio = new FlipAudio();
        private readonly RemoteFlips _remote = new RemoteFlips();
        /// <summary>
        /// True only when a LabFusion assembly was loaded and FusionBridge.Init did not throw;
        /// every Fusion send is gated on it.
        /// </summary>
        private bool _fusion;
        /// <summary>
        /// Horizontal metres between headset and physics head above which CheckResync teleports the
        /// rig back onto the body.
        /// </summary>
        private const float ResyncDistance = 0.35f;
        /// <summary>
        /// Time at which a post-landing drift check runs; -1 means no check is pending.
        /// </summary>
        private float _resyncCheckAt = -1f;
        private FlipKick _kick;
        /// <summary>
        /// Set once the onBeforeRender subscription succeeds; OnLateUpdate then returns early so
        /// the rotation is not applied twice per frame.
        /// </summary>
        private bool _renderHook;

        /// <summary>
        /// Chooses the branch taken by both loops: AdvanceFlip and FixedFlip while true,
        /// SampleHands and jump detection while false.
        /// </summary>
        private bool _flipping;
        /// <summary>
        /// Physics-time seconds since StartFlip, advanced in FixedFlip; it drives the launch
        /// window, landing checks and the timeout, while _flipClock drives only the view.
        /// </summary>
        private float _flipTimer;
        private float _flipClock;       // progress through the flip
        private float _flipDuration;    // how long this flip takes, at normal speed
        private float _spinNow;         // current spin rate, deg/s
        private bool _wasAirborne;
        /// <summary>
        /// Deadline for a deferred landing thud after a flip ended in the air; -1 means none is
        /// waiting.
        /// </summary>
        private float _landingThudUntil = -1f;
        /// <summary>
        /// Velocity forced onto the bodies during the launch window, losing gravity each fixed
        /// step.
        /// </summary>
        private Vector3 _launchVel;
        private const float RayLift = 0.1f;        // m: ground rays start this far above the feet

        // Flip timing.
        private const float LaunchTime = 0.1f;     // seconds holding the launch velocity
        /// <summary>
        /// Physics time after which FixedFlip ends the flip even without a landing.
        /// </summary>
        private const float MaxFlipTime = 3f;      // hard cap, including falls
        /// <summary>
        /// Blend time used for recovery when the view finished a whole turn, and the minimum flip
        /// time before a view-only landing counts.
        /// </summary>
        private const float CompleteBlendTime = 0.15f;
        /// <summary>
        /// Flip duration lower clamp, also reused as the debounce between accepted jumps.
        /// </summary>
        private const float MinFlipDuration = 0.4f;
        private const float MaxFlipDuration = 1.4f;

        // Flip triggering: the game's jump, caught by a Harmony postfix on RemapRig.Jump.
        // Falls back to the A button if that fails. The hands supply the speed and the
        // direction.
        private static bool _gameJumped;
        /// <summary>
        /// True once RemapRig.Jump is patched; while false, OnUpdate watches the right controller's
        /// A button instead.
        /// </summary>
        private bool _jumpHookActive;
        private bool _aWasHeld;
        /// <summary>
        /// Rising edge of the A button, cleared after every fixed step.
        /// </summary>
        private bool _jumpPressed;
        /// <summary>
        /// Last fixed-step time the feet were grounded; the start value of -10 keeps the coyote
        /// check false until the first grounding.
        /// </summary>
        private float _lastGroundedTime = -10f;
        /// <summary>
        /// Time of the last accepted jump, for debouncing; -10 lets the first jump through.
        /// </summary>
        private float _lastJumpTime = -10f;
        private const float CoyoteTime = 0.3f;    // grace after leaving the ground
        private const float SwingWindow = 0.35f;  // seconds of hand motion a jump can use

        // Swing smoothed head-relative velocities, one per frame, for SwingWindow.
        private readonly Queue<KeyValuePair<float, Vector3>> _swingSamples = new Queue<KeyValuePair<float, Vector3>>();

        // Hand speeds above this are treated as tracking glitches, not swings.
        private const float MaxRealHandSpeed = 15f;
        /// <summary>
        /// Hand speed in m/s above the minimum that maps to full effort; with minimum 3, multiplier
        /// 1 and peak 5, effort is (5-3)/4 = 0.5.
        /// </summary>
        private const float EffortRange = 4f;

        /// <summary>
        /// Previous tracking-space positions of both hands and the head, plus the exponentially
        /// smoothed shared hand velocity.
        /// </summary>
        private Vector3 _prevL, _prevR, _prevHead, _smoothed;
        private bool _havePrev;
        /// <summary>
        /// Keys already logged by LogErrorOnce; never cleared, so each pair is reported once per
        /// session.
        /// </summary>
        private readonly HashSet<string> _loggedErrors = new HashSet<string>();

        public override void OnInitializeMelon()
        {
            _cat = MelonPreferences.CreateCategory("BackFlip");
            _enabled = _cat.CreateEntry("Enabled", true);
            _minHandSpeed = _cat.CreateEntry("MinHandSpeed", 3f);
            _handMult = _cat.CreateEntry("HandSpeedMultiplier", 1f);
            _jumpPower = _cat.CreateEntry("FlipJumpPower", 4.2f);
            _spinSpeed = _cat.CreateEntry("FlipSpinSpeed", 1f);
            _travel = _cat.CreateEntry("FlipTravel", 1f);
            _invert = _cat.CreateEntry("InvertDirection", false);
            _bodyFollow = _cat.CreateEntry("BodyFollowsFlip", true);
            _pivot = _cat.CreateEntry("RotateAround", FlipPivot.Hips);
            _recoverTime = _cat.CreateEntry("LandingRecoverTime", 0.45f);
            _kicks = _cat.CreateEntry("FlipKicks", true);
            _kickFootSpeed = _cat.CreateEntry("KickMinFootSpeed", 3f);
            _kickForce = _cat.CreateEntry("KickForce", 6f);
            _kickDamage = _cat.CreateEntry("KickDamage", 0.6f);
            _flipFromClimb = _cat.CreateEntry("FlipFromClimb", true);
            _sounds = _cat.CreateEntry("Sounds", true);
            _volume = _cat.CreateEntry("Volume", 0.8f);
            _haptics = _cat.CreateEntry("Haptics", true);
            _debug = _cat.CreateEntry("DebugLogging", true);
            _configVersion = _cat.CreateEntry("ConfigVersion", 0);
            // Config files older than version 9 get InvertDirection reset to false and an
            // over-long recover time cut back, then the stamp is raised and saved so this runs
            // once per file.
            if (_configVersion.Value < 9)
            {
                _invert.Value = false;
                // 0.6 s of extra hang after touchdown reads as the flip not finishing.
                if (_recoverTime.Value > 0.8f) _recoverTime.Value = 0.45f;
                _configVersion.Value = 9;
                _cat.SaveToFile(false);
            }
            // Raised every load to the same 1.5 floor the BoneMenu slider uses, so a hand-edited
            // file cannot go lower.
            if (_minHandSpeed.Value < 1.5f) _minHandSpeed.Value = 1.5f;
            // FlipKick receives Dbg as its log callback, so its messages follow the DebugLogging
            // setting.
            _kick = new FlipKick(Dbg);

            try { SetupBoneMenu(); }
            catch (Exception e) { LoggerInstance.Error("BoneMenu setup failed: " + e); }

            // Apply the rotation to the camera right before rendering (onBeforeRender,
            // which fires after every Update and LateUpdate); LateUpdate is the fallback.
            try { Application.onBeforeRender += (Action)OnBeforeRender; _renderHook = true; }
            catch (Exception e)
            {
                LoggerInstance.Warning("onBeforeRender hook failed, using LateUpdate: " + e.Message);
            }
            // Runs whether or not the render hook succeeded, since the end-of-frame restore is
            // needed in both cases.
            MelonCoroutines.Start(EndOfFrameLoop());

            InitFusion();
            HookGameJump();
            // Any level load drops in-flight flips and cached bodies, which belong to the old
            // scene's rig.
            Hooking.OnLevelLoaded += _ => ResetState();
            LoggerInstance.Msg("BackFlip 1.0 loaded. Jump hook: " + (_jumpHookActive ? "ON" : "OFF (using A button)") + (_fusion ? ", Fusion sync: ON" : ""));
        }

        // ---------- Fusion wiring ----------
        //
        // The Fusion-touching code lives in FusionBridge so this assembly never loads
        // LabFusion's types when Fusion isn't installed.

        private void InitFusion()
        {
            // Only assembly names are compared here, so no Fusion type is touched until the
            // assembly is known to be loaded.
            bool found = false;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "LabFusion") { found = true; break; }
            if (!found) return;
            try { InitFusionInner(); _fusion = true; }
            catch (Exception e) { LoggerInstance.Warning("Fusion found but sync couldn't start: " + e.Message); }
        }

        /// <summary>
        /// NoInlining keeps the FusionBridge reference out of the caller's body; the JIT resolves
        /// it only when this method runs, which happens after InitFusion found the assembly.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InitFusionInner()
        {
            FusionBridge.Init(_remote, Dbg);
        }

        /// <summary>
        /// Only called when _fusion is true; NoInlining serves the same purpose as on
        /// InitFusionInner.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SendFlipStart(Vector3 axis, float duration, FlipPivot pivot)
        {
            FusionBridge.SendStart(axis, duration, pivot);
        }

        /// <summary>
        /// Sends the recover time peers should blend over; 0 after a full turn.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SendFlipEnd(float recover)
        {
            FusionBridge.SendEnd(recover);
        }

        // ---------- Flip triggering: the game's jump ----------

        private void HookGameJump()
        {
            try
            {
                // Takes the first type named RemapRig in any loaded assembly, whatever its
                // namespace.
                Type rigType = null;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (Type t in SafeGetTypes(a))
                    {
                        if (t.Name != "RemapRig") continue;
                        rigType = t;
                        break;
                    }
                    if (rigType != null) break;
                }
                if (rigType == null) { LoggerInstance.Warning("RemapRig not found; jump hook disabled."); return; }
                // If several Jump overloads matched, GetMethod would throw
                // AmbiguousMatchException, which the catch below turns into the A-button fallback.
                MethodInfo jump = rigType.GetMethod("Jump", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (jump == null) { LoggerInstance.Warning("RemapRig.Jump not found; jump hook disabled."); return; }
                // The postfix must be static; Harmony runs it after every RemapRig.Jump call.
                MethodInfo postfix = typeof(FlipMod).GetMethod("OnGameJump", BindingFlags.Static | BindingFlags.NonPublic);
                HarmonyInstance.Patch(jump, postfix: new HarmonyMethod(postfix));
                _jumpHookActive = true;
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Jump hook failed, falling back to A button: " + e.Message);
            }
        }

        /// <summary>
        /// GetTypes throws ReflectionTypeLoadException when some types fail to load; its Types
        /// array keeps the loadable ones with nulls in the gaps, which are filtered out, while any
        /// other failure yields an empty list.
        /// </summary>
        private static IEnumerable<Type> SafeGetTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                return Array.FindAll(e.Types, t => t != null);
            }
            catch { return Array.Empty<Type>(); }
        }

        /// <summary>
        /// Raised from the game's jump; FixedTick reads it and OnFixedUpdate clears it after each
        /// fixed step, so a jump counts for one physics step only.
        /// </summary>
        private static void OnGameJump() { _gameJumped = true; }

        // ---------- BoneMenu ----------

        private void SetupBoneMenu()
        {
            // Each control writes its entry and saves the file at once, so a change takes effect
            // on the next frame that reads the entry.
            Page page = Page.Root.CreatePage("BackFlip", Color.cyan);
            page.CreateBool("Enabled", Color.white, _enabled.Value,
                v => Save(_enabled, v));
            // The three numbers after the current value are step, minimum and maximum: here 0.25
            // steps between 1.5 and 10.
            page.CreateFloat("Minimum Hand Speed", Color.yellow, _minHandSpeed.Value,
                0.25f, 1.5f, 10f, v => Save(_minHandSpeed, v));
            page.CreateFloat("Flip Hand Speed Multiplier", Color.yellow, _handMult.Value,
                0.1f, 0.2f, 3f, v => Save(_handMult, v));
            page.CreateFloat("Jump Power", Color.yellow, _jumpPower.Value,
                0.2f, 2.5f, 8f, v => Save(_jumpPower, v));
            page.CreateFloat("Spin Speed", Color.yellow, _spinSpeed.Value,
                0.05f, 0.6f, 2f, v => Save(_spinSpeed, v));
            page.CreateFloat("Flip Travel", Color.yellow, _travel.Value,
                0.25f, 0f, 4f, v => Save(_travel, v));
            page.CreateFloat("Landing Recover Time (s)", Color.yellow, _recoverTime.Value,
                0.05f, 0f, 2f, v => Save(_recoverTime, v));
            page.CreateBool("Invert Direction", Color.white, _invert.Value,
                v => Save(_invert, v));
            // The enum callback passes a plain Enum, so it is cast back to FlipPivot before
            // saving.
            page.CreateEnum("Rotate Around", Color.white, _pivot.Value,
                v => Save(_pivot, (FlipPivot)v));
            page.CreateBool("Body Follows Flip", Color.white, _bodyFollow.Value,
                v => Save(_bodyFollow, v));
            page.CreateBool("Flip From Climb", Color.white, _flipFromClimb.Value,
                v => Save(_flipFromClimb, v));
            page.CreateBool("Sounds", Color.white, _sounds.Value,
                v => Save(_sounds, v));
            page.CreateFloat("Volume", Color.white, _volume.Value,
                0.1f, 0f, 1f, v => Save(_volume, v));
            page.CreateBool("Haptics", Color.white, _haptics.Value,
                v => Save(_haptics, v));
            page.CreateBool("Flip Kicks", Color.red, _kicks.Value,
                v => Save(_kicks, v));
            page.CreateFloat("Kick Damage", Color.red, _kickDamage.Value,
                0.1f, 0f, 5f, v => Save(_kickDamage, v));
            page.CreateFloat("Kick Force", Color.red, _kickForce.Value,
                1f, 0f, 30f, v => Save(_kickForce, v));
            page.CreateFloat("Kick Min Foot Speed", Color.red, _kickFootSpeed.Value,
                0.5f, 0.5f, 10f, v => Save(_kickFootSpeed, v));
            // Test buttons skip hand sampling and the jump, starting a flip with a fixed effort of
            // 0.5.
            page.CreateFunction("Test Backflip", Color.green, () => TestFlip(false));
            page.CreateFunction("Test Frontflip", Color.green, () => TestFlip(true));
            page.CreateFunction("Resync Body", Color.green, () => Resync("button"));
            page.CreateBool("Debug Logging", Color.white, _debug.Value,
                v => Save(_debug, v));
        }

        /// <summary>
        /// Persists the whole category on every change, not just this entry.
        /// </summary>
        private void Save<T>(MelonPreferences_Entry<T> entry, T value)
        {
            entry.Value = value;
            _cat.SaveToFile(false);
        }

        /// <summary>
        /// Called on level load, on losing the rig mid-flip and after any caught frame exception;
        /// it does not touch _lastJumpTime or the kick state.
        /// </summary>
        private void ResetState()
        {
            _view.End();
            _body.End();
            _body.CancelStabilize();
            _audio.Reset();
            _remote.Clear();
            _resyncCheckAt = -1f;
            _flipping = false;
            _landingThudUntil = -1f;
            _swingSamples.Clear();
            _bodies.Clear();
            _havePrev = false;
            _gameJumped = false;
        }

        // The same exception at 60 fps would bury everything else in the log.
        private void LogErrorOnce(string where, Exception e)
        {
            // The key joins location and exception type name, so a new exception type at the same
            // place is still logged once.
            if (_loggedErrors.Add(where + e.GetType().Name))
                LoggerInstance.Error("Error in " + where + ": " + e);
        }

        // ---------- Frame ----------

        private void Dbg(string msg) { if (_debug.Value) LoggerInstance.Msg(msg); }

        /// <summary>
        /// All three rig parts are needed by the flip code, so every entry point checks them first.
        /// </summary>
        private bool RigReady()
        {
            return Player.RigManager != null && Player.ControllerRig != null && Player.PhysicsRig != null;
        }

        public override void OnUpdate()
        {
            try
            {
                // Restore first, so everything below looks at the true transforms.
                _view.Restore();
                _remote.Restore();
                // Remote flips advance in Update time, independent of the local flip.
                _remote.Update(Time.deltaTime);

                // Losing the rig mid-flip drops all flip state instead of spinning a view with
                // nothing under it.
                if (!RigReady())
                {
                    if (_flipping) ResetState();
                    return;
                }

                // Fallback trigger if the jump hook didn't install.
                if (!_jumpHookActive && Player.RightController != null)
                {
                    // Only the press edge sets _jumpPressed; holding A does not repeat it.
                    bool held = Player.RightController.GetAButton();
                    if (held && !_aWasHeld) { _jumpPressed = true; Dbg("A button pressed"); }
                    _aWasHeld = held;
                }

                float dt = Time.deltaTime;
                // Hands are not sampled while flipping; FinishFlip clears the queue and _havePrev,
                // so a new flip needs fresh swings.
                if (_flipping) AdvanceFlip(dt);
                else SampleHands(dt);

                // Spin rate normalised for the wind sound: 720 deg/s or more gives 1, 360 deg/s
                // gives 0.5, and 0 when idle.
                float spinAmount = _flipping ? Mathf.Clamp01(_spinNow / 720f) : 0f;
                // Wind keeps updating with volume 0 when sounds are off, so its state still
                // follows the spin.
                try { _audio.UpdateWind(spinAmount, dt, _sounds.Value ? _volume.Value : 0f); }
                catch (Exception e) { LogErrorOnce("Audio", e); }
            }
            catch (Exception e) { LogErrorOnce("OnUpdate", e); ResetState(); }
        }

        public override void OnLateUpdate()
        {
            // With the render hook active, onBeforeRender does this work later in the same frame.
            if (_renderHook) return;
            try
            {
                _view.ApplyForRender();   // fallback if onBeforeRender isn't hooked
                _remote.Apply();
            }
            catch (Exception e) { LogErrorOnce("OnLateUpdate", e); ResetState(); }
        }

        /// <summary>
        /// Applies local and remote rotation as late as possible so the rendered frame shows it
        /// while game code never does.
        /// </summary>
        private void OnBeforeRender()
        {
            // Runs after Update and LateUpdate, right before the frame is rendered.
            try
            {
                _view.ApplyForRender();
                _remote.Apply();
            }
            catch (Exception e) { LogErrorOnce("OnBeforeRender", e); ResetState(); }
        }

        // Undo at the end of the frame, before the next FixedUpdate.
        private IEnumerator EndOfFrameLoop()
        {
            // One WaitForEndOfFrame instance is reused on every loop.
            var wait = new WaitForEndOfFrame();
            while (true)
            {
                yield return wait;
                // Undoing here keeps the next FixedUpdate working on unrotated transforms;
                // OnUpdate restores again as a second guard.
                try { _view.Restore(); _remote.Restore(); }
                catch (Exception e) { LogErrorOnce("EndOfFrame", e); }
            }
        }

        /// <summary>
        /// The flags are cleared even when FixedTick throws, so a stale jump cannot start a flip
        /// later.
        /// </summary>
        public override void OnFixedUpdate()
        {
            try { FixedTick(); }
            catch (Exception e) { LogErrorOnce("OnFixedUpdate", e); ResetState(); }
            _jumpPressed = false;
            _gameJumped = false;
        }

        private void FixedTick()
        {
            if (!RigReady()) return;
            float dt = Time.fixedDeltaTime;
            // Keep the body under the head whenever a flip isn't driving it.
            _body.Stabilize(dt);
            // Stabilize runs before this check, so switching the mod off still lets the body
            // settle under the head.
            if (!_enabled.Value) return;

            bool grounded = IsGrounded();
            if (grounded) _lastGroundedTime = Time.time;
            // Fires once, on the first fixed step after the time set by FinishFlip.
            if (_resyncCheckAt > 0f && Time.time >= _resyncCheckAt)
            {
                _resyncCheckAt = -1f;
                CheckResync();
            }
            // The deferred thud plays at strength 0.5 on the first grounded step inside the
            // window; once the window passes, it is dropped silently.
            if (_landingThudUntil > 0f)
            {
                if (grounded) { _landingThudUntil = -1f; LandingFeedback(0.5f); }
                else if (Time.time > _landingThudUntil) _landingThudUntil = -1f;
            }

            if (_flipping)
            {
                FixedFlip(dt, grounded);
                return;
            }

            // The game's jump needs no ground check, since the game only jumps when it allows it.
            bool wantFlip = _gameJumped;
            if (!wantFlip && _jumpPressed)
            {
                // The A-button fallback gets a coyote window, so stepping off a ledge
                // still counts as a jump; all jumps are debounced.
                float airtime = Time.time - _lastGroundedTime;
                // Example: stepping off a ledge and pressing A 0.2 s later still counts; at 0.4 s
                // it is ignored.
                wantFlip = airtime <= CoyoteTime;
                if (!wantFlip) Dbg("Jump ignored: not grounded (" + airtime.ToString("F2") + "s since ground)");
            }
            // The debounce time is stamped before TryStartFlip, so a jump rejected for low hand
            // speed still blocks the next 0.4 s.
            if (wantFlip && Time.time - _lastJumpTime > MinFlipDuration)
            {
                _lastJumpTime = Time.time;
                TryStartFlip();
            }
        }

        // ---------- Hands ----------

        // Samples the hands IN THE HEAD'S FRAME, so turning your head doesn't create
        // speed and head motion is subtracted. Only hands moving the same way count,
        // at the speed of the slower one.
        private void SampleHands(float dt)
        {
            // Without tracking space, controllers or a positive dt, the sample chain breaks so the
            // next frame does not difference across a gap.
            Transform track = ViewRotator.TrackingSpace();
            if (track == null || Player.LeftController == null || Player.RightController == null || dt <= 0f)
            { _havePrev = false; return; }

            // Positions are taken in tracking space, so moving the whole rig through the world
            // adds no hand speed.
            Vector3 L = track.InverseTransformPoint(Player.LeftController.transform.position);
            Vector3 R = track.InverseTransformPoint(Player.RightController.transform.position);
            Vector3 H = track.InverseTransformPoint(Player.ControllerRig.headset.position);
            if (_havePrev)
            {
                // Velocities come from frame-to-frame differences, with the head's velocity
                // subtracted from each hand.
                Vector3 headVel = (H - _prevHead) / dt;
                Vector3 vL = (L - _prevL) / dt - headVel;
                Vector3 vR = (R - _prevR) / dt - headVel;
                // Guard against tracking jumps.
                Vector3 clean = Vector3.zero;
                // Both hands must move within 60 degrees of each other (dot above 0.5) and neither
                // may exceed 15 m/s; then the shared speed is the slower hand's, e.g. 2 and 3 m/s
                // upward give 2 m/s upward.
                float shared = Mathf.Min(vL.magnitude, vR.magnitude);
                if (shared > 0.01f &&
                    Vector3.Dot(vL.normalized, vR.normalized) > 0.5f &&
                    Mathf.Max(vL.magnitude, vR.magnitude) <= MaxRealHandSpeed)
                    clean = (vL + vR).normalized * shared;
                // Each frame moves the smoothed value halfway toward the new sample, so a single
                // noisy frame counts half and decays over later frames.
                _smoothed = Vector3.Lerp(_smoothed, clean, 0.5f);
                _swingSamples.Enqueue(new KeyValuePair<float, Vector3>(Time.time, _smoothed));
            }
            // Samples older than the window are dropped even on frames that add none, so an old
            // swing cannot trigger a later jump.
            while (_swingSamples.Count > 0 && Time.time - _swingSamples.Peek().Key > SwingWindow)
                _swingSamples.Dequeue();
            _prevL = L; _prevR = R; _prevHead = H;
            _havePrev = true;
        }

        // ---------- Flip control ----------

        // The jump reads the peak hand speed over the last few frames.
        private void TryStartFlip()
        {
            // One pass gives the peak speed with its velocity and the vector sum of all samples in
            // the window.
            float peak = 0f;
            Vector3 peakVel = Vector3.zero, sum = Vector3.zero;
            foreach (KeyValuePair<float, Vector3> s in _swingSamples)
            {
                sum += s.Value;
                if (s.Value.magnitude > peak) { peak = s.Value.magnitude; peakVel = s.Value; }
            }
            Dbg("Jump! peak hand speed = " + peak.ToString("F2") + " m/s (need " + _minHandSpeed.Value.ToString("F2") + ")");
            if (peak < _minHandSpeed.Value) return;
            if (!_flipFromClimb.Value && IsClimbing()) { Dbg("Jump ignored: climbing (Flip From Climb is off)"); return; }

            // The summed swing gives the direction, since it averages the whole motion; the peak
            // sample is used only when the sum nearly cancels out.
            Vector3 local = sum.sqrMagnitude > 0.01f ? sum : peakVel;
            // Converts the tracking-space swing back to world space for the flip direction.
            Vector3 world = ViewRotator.TrackingSpace().TransformDirection(local);
            Vector3 flatDir = Vector3.ProjectOnPlane(world, Vector3.up);
            // If the horizontal part is under 20% of the swing's length (0.04 in squared terms),
            // the swing is taken as vertical and the flip goes opposite the head's facing, a
            // backflip.
            if (flatDir.sqrMagnitude < 0.04f * world.sqrMagnitude)
                flatDir = -Vector3.ProjectOnPlane(HeadForward(), Vector3.up);
            flatDir.Normalize();
            if (_invert.Value) flatDir = -flatDir;

            // Effort in [0,1] scales jump height, travel and turn timing; the multiplier stretches
            // the range, so 2 reaches full effort at half the extra speed.
            float effort = Mathf.Clamp01((peak - _minHandSpeed.Value) / EffortRange * _handMult.Value);
            StartFlip(flatDir, effort);
            // Cleared so the same swing cannot feed another flip.
            _swingSamples.Clear();
        }

        /// <summary>
        /// Front flips travel along the head's flat forward direction, back flips against it.
        /// </summary>
        private void TestFlip(bool front)
        {
            if (!RigReady()) return;
            Vector3 fwd = Vector3.ProjectOnPlane(HeadForward(), Vector3.up).normalized;
            StartFlip(front ? fwd : -fwd, 0.5f);
        }

        /// Where the body rotates around: under the head for Hips and Feet,
        /// at the head for Head.
        private Vector3 PivotPoint()
        {
            // Hips and Feet keep the headset's horizontal position and take only the height from
            // the body part.
            switch (_pivot.Value)
            {
                case FlipPivot.Head: return Player.ControllerRig.headset.position;
                case FlipPivot.Feet: return BelowHeadset(Player.PhysicsRig.feet.transform.position.y);
                default: return BelowHeadset(Player.PhysicsRig.m_pelvis.position.y);
            }
        }

        private static Vector3 BelowHeadset(float y)
        {
            Vector3 h = Player.ControllerRig.headset.position;
            return new Vector3(h.x, y, h.z);
        }

        // After a landing, wait a beat for the game to pull the body back, then put
        // the rig right under the body if the headset is still too far away.
        private void CheckResync()
        {
            // Runs 0.8 s after a body-following flip lands, giving the game time to pull the body
            // back first.
            float drift = HeadsetDrift();
            Dbg("After landing: headset is " + drift.ToString("F2") + " m from the body");
            if (drift > ResyncDistance) Resync("drift " + drift.ToString("F2") + " m");
        }

        // Horizontal distance between the headset and the body's head.
        private float HeadsetDrift()
        {
            // Returns 0 when the physics head is missing, which never triggers a resync.
            Rigidbody head = Player.PhysicsRig.torso != null ? Player.PhysicsRig.torso.rbHead : null;
            if (head == null) return 0f;
            Vector3 d = Player.ControllerRig.headset.position - head.position;
            d.y = 0f;
            return d.magnitude;
        }

        /// <summary>
        /// Refused during a flip, including from the BoneMenu button, since teleporting mid-flip
        /// would fight the launch and spin.
        /// </summary>
        private void Resync(string why)
        {
            if (!RigReady() || _flipping) return;
            try
            {
                Vector3 feet = Player.PhysicsRig.feet.transform.position;
                // Lowered by the foot sphere's radius so the teleport target sits at its bottom
                // instead of its centre.
                feet.y -= Player.PhysicsRig.footballRadius;
                Player.RigManager.Teleport(feet, true);
                LoggerInstance.Msg("Re-synced the rig to the body (" + why + ")");
            }
            catch (Exception e) { LogErrorOnce("Resync", e); }
        }

        private Vector3 HeadForward()
        {
            Transform h = Player.ControllerRig.headset;
            // Falls back to Player.Head when the rig has no headset transform.
            return h != null ? h.forward : Player.Head.forward;
        }

        private void StartFlip(Vector3 flatDir, float effort)
        {
            // The spin axis is horizontal and perpendicular to travel: for flatDir = (0,0,1), up x
            // flatDir = (1,0,0).
            Vector3 axis = Vector3.Cross(Vector3.up, flatDir).normalized;
            // A non-null string is the reason the view could not start; nothing else is changed in
            // that case.
            string couldnt = _view.Begin(axis, PivotPoint());
            if (couldnt != null)
            {
                LoggerInstance.Warning("Can't flip: " + couldnt);
                return;
            }
            CacheBodies();
            // The bigger the effort, the higher the jump.
            Vector3 current = AverageVelocity();
            // Example: power 4.2 and effort 0.5 give 5.0 m/s up and, with travel 1, 0.8 m/s of
            // push; the Max never slows an already faster rise.
            float up = _jumpPower.Value + effort * 1.6f;
            Vector3 push = flatDir * _travel.Value * (0.6f + 0.4f * effort);
            _launchVel = new Vector3(current.x + push.x, Mathf.Max(current.y, up), current.z + push.z);

            // The turn is fitted to the expected flight time.
            float g = -Physics.gravity.y;
            float drop = DropBelowFeet();
            // Solves v*t - g*t*t/2 = -drop for the landing time: v = 5, g = 9.81 and drop 0 give
            // about 1.02 s.
            float airtime = (_launchVel.y + Mathf.Sqrt(_launchVel.y * _launchVel.y + 2f * g * drop)) / g;
            float curveShare = Mathf.Lerp(0.88f, 0.78f, effort);
            // Continuing the example: effort 0.5 gives share 0.83, so about 0.85 s at spin speed
            // 1, inside the 0.4 to 1.4 s clamp; the 0.1 floor avoids dividing by zero.
            _flipDuration = Mathf.Clamp(airtime * curveShare / Mathf.Max(0.1f, _spinSpeed.Value),
                                        MinFlipDuration, MaxFlipDuration);
            _flipTimer = 0f;
            _flipClock = 0f;
            _spinNow = 0f;
            _wasAirborne = false;
            _landingThudUntil = -1f;
            _flipping = true;
            _kick.Begin();

            // Reset every flip; the view follows the body only when BodyFlipper.Begin succeeds.
            _view.Follow = null;
            // While climbing, the body stays put and only the view spins.
            if (_bodyFollow.Value && !IsClimbing())
            {
                string blocked = _body.Begin(axis, _pivot.Value);
                if (blocked != null) LoggerInstance.Warning("Body can't follow this flip: " + blocked);
                else _view.Follow = _body;
            }
            if (_fusion)
            {
                try { SendFlipStart(axis, _flipDuration, _pivot.Value); }
                catch (Exception e) { LogErrorOnce("Fusion send", e); }
            }

            Haptic(true, effort);
            Dbg("FLIP: effort " + effort.ToString("F2") + ", launch " + _launchVel.y.ToString("F1")
                + " m/s up, airtime " + airtime.ToString("F2") + "s, turn in " + _flipDuration.ToString("F2") + "s"
                + (_body.Active ? ", body following" : ""));
        }

        /// <summary>
        /// Taken fresh each flip, since the rig's bodies can change between flips or levels.
        /// </summary>
        private void CacheBodies()
        {
            _bodies.Clear();
            foreach (Rigidbody rb in Player.PhysicsRig.GetComponentsInChildren<Rigidbody>())
                if (rb != null) _bodies.Add(rb);
        }

        // Mass-weighted average velocity of the non-kinematic bodies.
        private Vector3 AverageVelocity()
        {
            // Kinematic bodies are skipped, since their velocity is not driven by physics.
            float totalMass = 0f;
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < _bodies.Count; i++)
            {
                Rigidbody rb = _bodies[i];
                if (rb == null || rb.isKinematic) continue;
                totalMass += rb.mass;
                sum += rb.velocity * rb.mass;
            }
            // With no dynamic bodies, the launch starts from rest.
            return totalMass > 0f ? sum / totalMass : Vector3.zero;
        }

        /// <summary>
        /// Every dynamic body gets the same velocity, so the rig leaves the ground as one piece.
        /// </summary>
        private void ApplyLaunch(float dt)
        {
            for (int i = 0; i < _bodies.Count; i++)
            {
                Rigidbody rb = _bodies[i];
                if (rb == null || rb.isKinematic) continue;
                rb.velocity = _launchVel;
            }
            // Gravity is applied by hand so the forced velocity follows a real arc during the
            // launch window.
            _launchVel += Physics.gravity * dt;
        }

        // Ray from just above the feet, downward: how far BELOW the feet the ground is.
        private float DropBelowFeet()
        {
            // Searches 10 m down, all layers, ignoring triggers.
            RaycastHit[] hits = Physics.RaycastAll(
                Player.PhysicsRig.feet.transform.position + Vector3.up * RayLift,
                Vector3.down, 10f, -1, QueryTriggerInteraction.Ignore);
            // Hits on the player's own colliders are skipped so the body cannot count as ground.
            Transform rig = Player.RigManager.transform;
            float below = 10f;
            for (int i = 0; i < hits.Length; i++)
                if (!hits[i].collider.transform.IsChildOf(rig))
                    below = Mathf.Min(below, hits[i].distance);
            // The ray's start height is subtracted: a hit at 0.1 m means drop 0, and no hit gives
            // 9.9 m.
            return Mathf.Max(0f, below - RayLift);
        }

        private void FixedFlip(float dt, bool grounded)
        {
            _flipTimer += dt;
            // The launch velocity is forced only in the first 0.1 s of physics time.
            if (_flipTimer <= LaunchTime) ApplyLaunch(dt);
            if (!grounded && !_wasAirborne)
            {
                _wasAirborne = true;
                Dbg("Left the ground at " + _flipTimer.ToString("F2") + "s");
            }

            // The body spins with the view.
            if (_body.Active) _body.Tick(_view.Angle, _spinNow, dt);

            // The kick origin is the body's pelvis when it follows the flip, else the view pivot.
            if (_kicks.Value)
                _kick.Tick(dt, _view.Rotation,
                           _body.Active ? _body.PelvisPosition : _view.Pivot,
                           _kickFootSpeed.Value, _kickForce.Value, _kickDamage.Value);

            // With the body following, landing means past the coyote time, not rising and within
            // 0.75 m of ground; view-only flips need a real takeoff, ground contact and 0.15 s.
            bool bodyLanded = _body.Active
                ? (_flipTimer > CoyoteTime && _body.VerticalSpeed <= 0f && _body.NearGround(Player.RigManager.transform, 0.75f))
                : (_wasAirborne && grounded && _flipTimer > CompleteBlendTime);
            // The timeout passes false, so the thud waits for the real landing.
            if (bodyLanded) FinishFlip("Landed", true);
            else if (_flipTimer > MaxFlipTime) FinishFlip("Timed out", false);
        }

        // ---------- View spin ----------

        private void AdvanceFlip(float dt)
        {
            // The view clock runs in Update time, so the spin stays smooth at frame rate between
            // physics steps.
            _flipClock += dt;
            float t = Mathf.Clamp01(_flipClock / _flipDuration);
            // FlipMath.Curve maps normalised time in [0,1] to turn fraction; CurveRate divided by
            // duration converts its slope to degrees per second.
            _view.Angle = 360f * FlipMath.Curve(t);
            _spinNow = 360f * FlipMath.CurveRate(t) / _flipDuration;
            // Finishing by the view passes false, so landing feedback is deferred until the feet
            // touch down.
            if (t >= 1f) FinishFlip("Flip complete", false);
        }

        private void FinishFlip(string why, bool hitGround)
        {
            // Both loops can call this; the guard makes the second call do nothing.
            if (!_flipping) return;
            // Without a followed body, 4 m/s stands in as the landing speed.
            float landSpeed = _body.Active ? -_body.VerticalSpeed : 4f;
            Dbg(why + " at " + _view.Angle.ToString("F0") + " deg after " + _flipTimer.ToString("F2") + "s"
                + " (view tipped up to " + _view.MaxTilt.ToString("F0") + " deg, restore misses "
                + _view.RestoreMisses + ", around " + _pivot.Value
                + (_body.Active ? ", start drift " + _body.Drift.ToString("F2") + " m" : "") + ")");

            // A whole turn gets the short blend; a partial one blends back over the configured
            // recover time.
            bool full = _view.Angle >= 359f;
            _view.BeginRecover(full ? CompleteBlendTime : _recoverTime.Value);
            if (_fusion)
            {
                try { SendFlipEnd(full ? 0f : _recoverTime.Value); }
                catch (Exception e) { LogErrorOnce("Fusion send", e); }
            }
            // Only body-following flips can leave the headset away from the body, so only they
            // schedule a drift check.
            if (_body.Active) _resyncCheckAt = Time.time + 0.8f;
            _body.End();
            _flipping = false;
            _spinNow = 0f;
            // The next sample starts a new chain instead of differencing across the flip.
            _havePrev = false;
            _swingSamples.Clear();

            if (hitGround)
            {
                // Landing speed maps to feedback strength: 5 m/s gives 0.71, and anything under 2
                // m/s gives 0.29.
                LandingFeedback(Mathf.Clamp01(Mathf.Max(landSpeed, 2f) / 7f));
            }
            else
            {
                // Not landed yet: the thud waits for the real landing.
                _landingThudUntil = Time.time + 1.5f;
            }
        }

        // ---------- Landing feedback ----------

        private void LandingFeedback(float strength)
        {
            try
            {
                // An audio failure is logged and does not stop the haptics below.
                if (_sounds.Value) _audio.Thud(strength, _volume.Value);
            }
            catch (Exception e) { LogErrorOnce("Audio", e); }
            Haptic(false, strength);
        }

        /// A Haptic_Tap on takeoff, a Haptic_Hit scaled by strength on touchdown,
        /// using the game's own haptic calls.
        private void Haptic(bool takeoff, float strength)
        {
            if (!_haptics.Value) return;
            try
            {
                // A missing controller or haptor is skipped, and the other hand still gets its
                // pulse.
                foreach (BaseController bc in new BaseController[] { Player.LeftController, Player.RightController })
                {
                    Haptor h = bc != null ? bc.haptor : null;
                    if (h == null) continue;
                    // Touchdown strength is mapped into 0.3 to 1, so even soft landings are felt.
                    if (takeoff) h.Haptic_Tap();
                    else h.Haptic_Hit(Mathf.Lerp(0.3f, 1f, strength));
                }
            }
            catch (Exception e) { LogErrorOnce("Haptic", e); }
        }

        // ---------- Safety ----------

        private bool IsClimbing()
        {
            // Holding anything static with either hand counts as climbing.
            return HoldingStatic(Player.LeftHand) || HoldingStatic(Player.RightHand);
        }

        /// <summary>
        /// Holding an object with no parent Rigidbody or a kinematic one counts as static, like a
        /// wall or ledge.
        /// </summary>
        private static bool HoldingStatic(Hand hand)
        {
            if (hand == null || !hand.HasAttachedObject()) return false;
            GameObject go = hand.m_CurrentAttachedGO;
            if (go == null) return false;
            Rigidbody rb = go.GetComponentInParent<Rigidbody>();
            return rb == null || rb.isKinematic;
        }

        private bool IsGrounded()
        {
            // The ray starts 0.1 m above the feet and reaches 0.2 m, so ground up to 0.1 m below
            // the feet counts.
            RaycastHit[] hits = Physics.RaycastAll(
                Player.PhysicsRig.feet.transform.position + Vector3.up * RayLift,
                Vector3.down, 0.2f, -1, QueryTriggerInteraction.Ignore);
            Transform rig = Player.RigManager.transform;
            for (int i = 0; i < hits.Length; i++)
                if (!hits[i].collider.transform.IsChildOf(rig)) return true;
            return false;
        }
    }
}
