/*
 * Lets the player lift a living enemy ragdoll from a distance, hold it floating in front of a
 * hand, then throw it or break it apart. OnUpdate reads each hand's grip, trigger and secondary
 * button presses and computes each hand's aim ray. It then drives grabbing, delayed release,
 * throwing, crushing, stick-controlled distance and crouch suppression. OnFixedUpdate pulls every
 * held rigidbody toward a point on that ray on each physics step. Per-hand data sits in two Hold
 * objects plus paired left/right fields, chosen everywhere by a bool left flag. Each ending of a
 * hold calls Restore and then Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Core.HandPoser.Data;
using Il2CppHurricaneVR.Framework.Shared;
using Il2CppHexabodyVR.PlayerController;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppDinoFracture;

[assembly: MelonInfo(typeof(Telekinesis.Core), "Telekinesis", "1.0.0", "Telekinesis")]

namespace Telekinesis
{
    /// <summary>
    /// Left and right data live in paired fields, not arrays, so every per-hand method takes a bool
    /// and picks the matching field or Hold itself.
    /// </summary>
    public class Core : MelonMod
    {
        /// <summary>
        /// Write appends to this fixed absolute path and swallows any failure, so logging does
        /// nothing on machines where the folder is missing.
        /// </summary>
        private const string LogPath = @"D:\BrutalistickVrWork\Probe\telekinesis.log";

        private MelonPreferences_Category _cfg;
        private MelonPreferences_Entry<bool> _enabled;
        /// <summary>
        /// Grab reach for PickEnemy, which raises values below 4 to 4.
        /// </summary>
        private MelonPreferences_Entry<float> _range;
        /// <summary>
        /// Default hold distance; HoldDistance raises values below 1.2 to 1.2.
        /// </summary>
        private MelonPreferences_Entry<float> _distance;
        /// <summary>
        /// HoldFixed uses this clamped into 6..14, so the default of 14 is already the strongest
        /// setting.
        /// </summary>
        private MelonPreferences_Entry<float> _stiffness;
        /// <summary>
        /// Launch uses this clamped into 30..80, so the default of 26 is raised to 30.
        /// </summary>
        private MelonPreferences_Entry<float> _throwForce;
        private MelonPreferences_Entry<bool> _stickDistance;

        /// <summary>
        /// FindPlayer fills this lazily, and OnUpdate does nothing else until it is set.
        /// </summary>
        private HVRHexaBodyInputs _inputs;
        private HVRHandGrabber _leftHand;
        private HVRHandGrabber _rightHand;
        /// <summary>
        /// Cached by GetCam and searched again only once Unity reports the camera destroyed.
        /// </summary>
        private Camera _cam;

        /// <summary>
        /// Button states from the previous frame, used to detect press and release edges.
        /// </summary>
        private bool _wasGripLeft;
        private bool _wasGripRight;
        private bool _wasTriggerLeft;
        private bool _wasTriggerRight;
        private bool _wasBLeft;
        private bool _wasBRight;

        /// <summary>
        /// Last aim origin seen by HoldFixed, used to estimate hand velocity; the matching _hasLast
        /// flag is cleared on each grab so the first step does not measure a jump from an old
        /// position.
        /// </summary>
        private Vector3 _lastOriginLeft;
        private Vector3 _lastOriginRight;
        private bool _hasLastLeft;
        private bool _hasLastRight;

        /// <summary>
        /// Aim data is recomputed in OnUpdate and read in OnFixedUpdate, so every physics step
        /// between two frames uses the last frame's ray.
        /// </summary>
        private Vector3 _aimOriginLeft;
        private Vector3 _aimOriginRight;
        /// <summary>
        /// A negative value means "not set yet"; readers fall back to HoldDistance.
        /// </summary>
        private float _distLeft = -1f;
        private float _distRight = -1f;
        private Vector3 _aimDirLeft = Vector3.forward;
        private Quaternion _aimRotLeft = Quaternion.identity;
        private Vector3 _aimDirRight = Vector3.forward;
        private Quaternion _aimRotRight = Quaternion.identity;

        /// <summary>
        /// True while this mod has turned crouching off; _canCrouchSaved keeps the value to put
        /// back.
        /// </summary>
        private bool _crouchOff;
        private bool _canCrouchSaved;

        private readonly Hold _left = new Hold();
        private readonly Hold _right = new Hold();
        /// <summary>
        /// Player colliders that are set to ignore the held enemy's colliders.
        /// </summary>
        private readonly List<Collider> _playerCols = new List<Collider>();
        /// <summary>
        /// Thrown enemies still being checked for an impact.
        /// </summary>
        private readonly List<Flying> _flying = new List<Flying>();

        /// <summary>
        /// Set only if the matching sound opened, and checked before each play.
        /// </summary>
        private bool _grabReady;
        private bool _throwReady;

        public override void OnInitializeMelon()
        {
            _cfg = MelonPreferences.CreateCategory("Telekinesis", "Telekinesis");
            _enabled = _cfg.CreateEntry("Enabled", true, "Включить телекинез");
            _range = _cfg.CreateEntry("Range", 14f, "Дальность захвата");
            _distance = _cfg.CreateEntry("HoldDistance", 1.4f, "Расстояние удержания");
            _stiffness = _cfg.CreateEntry("Stiffness", 14f, "Жёсткость удержания");
            _throwForce = _cfg.CreateEntry("ThrowForce", 26f, "Сила броска");
            _stickDistance = _cfg.CreateEntry("StickDistance", true, "Стик меняет дистанцию");
            // Writes the category to the preferences file so the new entries appear there with
            // their defaults.
            _cfg.SaveToFile(false);

            // The sound folder sits next to the game's data folder and is created if absent; a
            // missing wav just leaves its ready flag false.
            string dir = Path.Combine(Application.dataPath, "..", "Mods", "Telekinesis");
            Directory.CreateDirectory(dir);
            _grabReady = LoadSound(dir, "grab.wav", "tele_grab");
            _throwReady = LoadSound(dir, "throw.wav", "tele_throw");
            Write("init grab=" + _grabReady + " throw=" + _throwReady);
        }

        /// <summary>
        /// Returns false quietly when the file does not exist and logs only when the open itself
        /// fails, with the alias that later Play and Close calls use.
        /// </summary>
        private bool LoadSound(string dir, string file, string alias)
        {
            string p = Path.Combine(dir, file);
            if (!File.Exists(p)) return false;
            bool ok = Mci.Open(alias, p, 0.9f);
            if (!ok) Write("sound open failed " + file + " " + Mci.LastError);
            return ok;
        }

        public override void OnApplicationQuit()
        {
            // Puts crouching back if the game quits mid-hold; the try guards against an input
            // object that is already destroyed.
            if (_crouchOff)
            {
                try { _inputs.CanCrouch = _canCrouchSaved; } catch { }
            }
            Mci.Close("tele_grab");
            Mci.Close("tele_throw");
        }

        public override void OnUpdate()
        {
            // Checked on every frame, and OnFixedUpdate checks it too, so turning it off stops
            // both paths at once.
            if (!_enabled.Value) return;
            FindPlayer();
            if (_inputs == null) return;
            // Destroyed player colliders, as after a level load, are dropped. The colliders are then
            // looked up again every frame until at least one has been found.
            _playerCols.RemoveAll(c => c == null);
            if (_playerCols.Count == 0) CachePlayerCols();

            HVRController lc = _inputs.LeftController;
            HVRController rc = _inputs.RightController;

            // true reads grip, false reads trigger.
            bool gl = Button(lc, true);
            bool gr = Button(rc, true);
            bool tl = Button(lc, false);
            bool tr = Button(rc, false);

            // Aim runs before the grab and throw checks, so TryGrab and Launch use this frame's
            // ray.
            Aim(true, out _aimOriginLeft, out _aimDirLeft, out _aimRotLeft);
            Aim(false, out _aimOriginRight, out _aimDirRight, out _aimRotRight);

            // A grab starts only on the frame grip goes down while the trigger is up now and was
            // up last frame, and the hand holds nothing. If this hand is already holding, TryGrab
            // returns at once, so re-gripping inside the release window only cancels the pending
            // drop.
            if (gl && !_wasGripLeft && !tl && !_wasTriggerLeft && HandFree(_leftHand))
            {
                _left.releaseTimer = 0f;
                TryGrab(true);
            }
            if (gr && !_wasGripRight && !tr && !_wasTriggerRight && HandFree(_rightHand))
            {
                _right.releaseTimer = 0f;
                TryGrab(false);
            }
            // Letting go of grip does not drop at once; it starts a 0.5 s countdown run by
            // TickRelease.
            if (!gl && _wasGripLeft && _left.active) _left.releaseTimer = 0.5f;
            if (!gr && _wasGripRight && _right.active) _right.releaseTimer = 0.5f;
            // Each trigger press edge throws whatever that hand holds.
            if (tl && !_wasTriggerLeft && _left.active) Launch(true, lc);
            if (tr && !_wasTriggerRight && _right.active) Launch(false, rc);

            bool bl = BButton(lc);
            bool br = BButton(rc);
            // These previous-state flags are updated right away, unlike grip and trigger, which
            // are updated at the end.
            if (bl && !_wasBLeft && _left.active) Crush(true);
            if (br && !_wasBRight && _right.active) Crush(false);
            _wasBLeft = bl;
            _wasBRight = br;

            // Runs after Launch and Crush, so a throw or crush during the release window has
            // already cleared the hold.
            TickRelease(_left, true);
            TickRelease(_right, false);
            if (_left.active) UpdateDistance(true, lc);
            if (_right.active) UpdateDistance(false, rc);
            // Crouching stays off while either hand holds something and comes back only when both
            // are free.
            UpdateCrouch(_left.active || _right.active);
            UpdateFlying();

            // Updated last so every check above compared against the previous frame.
            _wasGripLeft = gl;
            _wasGripRight = gr;
            _wasTriggerLeft = tl;
            _wasTriggerRight = tr;
        }

        public override void OnFixedUpdate()
        {
            if (!_enabled.Value) return;
            HoldFixed(_left, true);
            HoldFixed(_right, false);
        }

        /// <summary>
        /// Counts down only a running timer on an active hold; reaching zero drops without
        /// throwing. For example, 0.5 s at 90 fps (0.011 s per frame) lasts about 45 frames.
        /// </summary>
        private void TickRelease(Hold state, bool left)
        {
            if (!state.active) return;
            if (state.releaseTimer <= 0f) return;
            state.releaseTimer -= Time.deltaTime;
            if (state.releaseTimer <= 0f) Drop(left, false);
        }

        /// <summary>
        /// Vive controllers use a trackpad press or the menu button; others, or a failed type read,
        /// use the secondary button.
        /// </summary>
        private static bool BButton(HVRController c)
        {
            if (c == null) return false;
            try
            {
                if (c.ControllerType == HVRControllerType.Vive)
                    return c.TrackpadButtonState.Active || c.MenuButtonState.Active;
            }
            catch { }
            try { return c.SecondaryButtonState.Active; } catch { return false; }
        }

        /// <summary>
        /// Forces fracture on up to 10 slice components of the held enemy, zeroing the joint
        /// tolerance of each one's parent transfer component first. It then spawns blood, restores
        /// and clears the hold, and plays the throw sound. Restore must come before Clear because
        /// Clear nulls the rigidbodies and colliders that Restore walks.
        /// </summary>
        private void Crush(bool left)
        {
            Hold state = State(left);
            if (!state.active || state.enemy == null) return;
            // Effects centre on the upper chest when there is one, otherwise on the enemy's root.
            Vector3 center = state.enemy.upperChest != null ? state.enemy.upperChest.transform.position : state.enemy.transform.position;
            Il2CppArrayBase<SliceOnInputCustom> arr = state.enemy.GetComponentsInChildren<SliceOnInputCustom>(true);
            int forced = 0;
            if (arr != null)
            {
                // The cap counts only fractures that did not throw, so more than 10 components may
                // be tried.
                for (int i = 0; i < arr.Length && forced < 10; i++)
                {
                    SliceOnInputCustom s = arr[i];
                    if (s == null) continue;
                    try
                    {
                        TransferJointsOnFractureCustom tj = s.GetComponentInParent<TransferJointsOnFractureCustom>();
                        if (tj != null) tj.DistanceTolerance = 0f;
                        s.ForceFracture();
                        forced++;
                    }
                    catch { }
                }
            }
            // Captured before Clear nulls state.enemy.
            string name = state.enemy.gameObject.name;
            BloodBurst(center);
            Restore(state);
            Clear(state);
            if (_throwReady) Mci.Play("tele_throw");
            Write("crush " + name + " parts=" + forced);
        }

        /// <summary>
        /// Spawns 14 thin, dark red, stretched spheres within 0.2 m of the centre at random angles,
        /// each fading on its own coroutine. Nothing spawns if the shader is missing, and an
        /// exception stops the rest.
        /// </summary>
        private static void BloodBurst(Vector3 center)
        {
            try
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null) return;
                for (int i = 0; i < 14; i++)
                {
                    GameObject p = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // Removes the collider so the particles push nothing; Unity carries out
                    // Destroy at the end of the frame.
                    UnityEngine.Object.Destroy(p.GetComponent<Collider>());
                    // Each particle gets its own material so FadeBlood can fade and destroy it on
                    // its own.
                    Material m = new Material(sh);
                    m.color = new Color(0.45f, 0.01f, 0.01f, 0.85f);
                    p.GetComponent<Renderer>().material = m;
                    p.transform.position = center + UnityEngine.Random.insideUnitSphere * 0.2f;
                    p.transform.localScale = new Vector3(0.012f, UnityEngine.Random.Range(0.08f, 0.26f), 0.012f);
                    p.transform.rotation = UnityEngine.Random.rotation;
                    MelonCoroutines.Start(FadeBlood(p, m, 0.7f));
                }
            }
            catch { }
        }

        /// <summary>
        /// Fades alpha from 0.85 to 0 over dur seconds of unscaled time, so time scale changes do
        /// not affect it. For example, with dur 0.7 at t = 0.35, f = 0.5 and alpha is 0.425. The
        /// loop ends early if the sphere is gone, and the material is destroyed in either case.
        /// </summary>
        private static IEnumerator FadeBlood(GameObject go, Material mat, float dur)
        {
            float t = 0f;
            while (go != null && t < dur)
            {
                t += Time.unscaledDeltaTime;
                float f = Mathf.Clamp01(t / dur);
                Color c = mat.color;
                c.a = 0.85f * (1f - f);
                mat.color = c;
                yield return null;
            }
            // The sphere is destroyed after the fade unless it is already gone, and its material
            // with it.
            if (go != null) UnityEngine.Object.Destroy(go);
            UnityEngine.Object.Destroy(mat);
        }

        /// <summary>
        /// Acts only on changes: it saves and clears CanCrouch when holding begins and writes the
        /// saved value back when holding ends. If a write throws, _crouchOff keeps its old value.
        /// </summary>
        private void UpdateCrouch(bool holding)
        {
            if (_inputs == null) return;
            try
            {
                if (holding && !_crouchOff)
                {
                    _canCrouchSaved = _inputs.CanCrouch;
                    _inputs.CanCrouch = false;
                    _crouchOff = true;
                }
                else if (!holding && _crouchOff)
                {
                    _inputs.CanCrouch = _canCrouchSaved;
                    _crouchOff = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. Each entry expires after its life
        /// runs out, and only a probe moving at least 8 m/s casts a 0.6 m ray along its velocity. A
        /// hit on scenery or another enemy damages the thrown enemy, bounces all its parts off the
        /// surface and removes the entry, so each throw deals damage at most once.
        /// </summary>
        private void UpdateFlying()
        {
            if (_flying.Count == 0) return;
            for (int i = _flying.Count - 1; i >= 0; i--)
            {
                Flying f = _flying[i];
                if (f == null || f.enemy == null || f.rb == null)
                {
                    _flying.RemoveAt(i);
                    continue;
                }
                f.life -= Time.deltaTime;
                if (f.life <= 0f)
                {
                    _flying.RemoveAt(i);
                    continue;
                }
                float speed = f.rb.velocity.magnitude;
                if (speed < 8f) continue;
                Vector3 dir = f.rb.velocity / speed;
                RaycastHit hit;
                // ~0 tests every layer, and trigger colliders are ignored.
                if (!Physics.Raycast(f.rb.position, dir, out hit, 0.6f, ~0, QueryTriggerInteraction.Ignore)) continue;
                if (hit.collider == null) continue;
                StickHealth victim = hit.collider.GetComponentInParent<StickHealth>();
                // Only hits on the thrown body itself are skipped; a collider with no StickHealth,
                // such as a wall, counts as an impact.
                if (victim == f.enemy) continue;
                string cn = hit.collider.name == null ? "" : hit.collider.name;
                // Colliders whose names contain Player or Hand never count as a hit.
                if (cn.Contains("Player") || cn.Contains("Hand")) continue;
                // Damage is 12 per m/s, clamped to 120..700: 8 m/s gives 96, raised to 120; 30 m/s
                // gives 360; 60 m/s or more gives 700.
                float dmg = Mathf.Clamp(speed * 12f, 120f, 700f);
                try
                {
                    f.enemy.ReceivedGeneralDamage(dmg, StickHealth.DamageType.Impact, "torso", null);
                    Write("slam " + f.enemy.gameObject.name + " dmg=" + dmg.ToString("F0"));
                }
                catch (Exception e)
                {
                    Write("slam failed " + e.Message);
                }
                if (f.rbs != null)
                {
                    // Every part gets the same bounce: 35% of the probe's reflected velocity plus
                    // 3 m/s along the surface normal, with spin cut to 15%.
                    Vector3 refl = Vector3.Reflect(f.rb.velocity, hit.normal) * 0.35f + hit.normal * 3f;
                    for (int r = 0; r < f.rbs.Length; r++)
                    {
                        Rigidbody rb = f.rbs[r];
                        if (rb == null) continue;
                        rb.velocity = refl;
                        rb.angularVelocity *= 0.15f;
                    }
                }
                _flying.RemoveAt(i);
            }
        }

        /// <summary>
        /// Vive controllers report the trackpad axis, others the joystick; any failure yields zero.
        /// </summary>
        private static Vector2 Stick(HVRController c)
        {
            if (c == null) return Vector2.zero;
            try
            {
                if (c.ControllerType == HVRControllerType.Vive)
                    return c.TrackpadAxis;
            }
            catch { }
            try { return c.JoystickAxis; } catch { return Vector2.zero; }
        }

        /// <summary>
        /// Stick y changes the hold distance at up to 4 m/s, with a 0.15 dead zone, clamped to
        /// 0.6..8 m. For example, full push at 0.011 s per frame adds 0.044 m per frame. The lower
        /// bound sits below HoldDistance's 1.2 minimum, so the stick can bring a target closer than
        /// the default.
        /// </summary>
        private void UpdateDistance(bool left, HVRController ctrl)
        {
            if (_stickDistance == null || !_stickDistance.Value) return;
            Vector2 s = Stick(ctrl);
            if (Mathf.Abs(s.y) < 0.15f) return;
            float cur = left ? _distLeft : _distRight;
            if (cur < 0f) cur = HoldDistance();
            cur += s.y * 4f * Time.deltaTime;
            cur = Mathf.Clamp(cur, 0.6f, 8f);
            if (left) _distLeft = cur;
            else _distRight = cur;
        }

        private static bool Button(HVRController c, bool grip)
        {
            if (c == null) return false;
            try { return grip ? c.GripButtonState.Active : c.TriggerButtonState.Active; } catch { return false; }
        }

        /// <summary>
        /// Hands are matched by name substring among all hand grabbers. The search runs every frame
        /// until both are found, and again after Unity destroys one.
        /// </summary>
        private void FindPlayer()
        {
            if (_inputs == null)
            {
                try { _inputs = PlayerStaticReferences.hexaInputs; } catch { }
            }
            if (_leftHand != null && _rightHand != null) return;
            Il2CppArrayBase<HVRHandGrabber> arr = UnityEngine.Object.FindObjectsOfType<HVRHandGrabber>();
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++)
            {
                HVRHandGrabber h = arr[i];
                if (h == null) continue;
                string n = h.name == null ? "" : h.name;
                if (_leftHand == null && n.Contains("LeftHand")) _leftHand = h;
                if (_rightHand == null && n.Contains("RightHand")) _rightHand = h;
            }
        }

        /// <summary>
        /// A hand counts as busy only if its held object or grabbed target is held and active. A
        /// read that throws counts as free, and a null hand counts as busy, so no grab happens
        /// before FindPlayer finds the hands.
        /// </summary>
        private static bool HandFree(HVRHandGrabber hand)
        {
            if (hand == null) return false;
            try
            {
                HVRGrabbable o = hand.HeldObject;
                if (o != null && o.IsBeingHeld && o.gameObject.activeInHierarchy) return false;
            }
            catch { }
            try
            {
                HVRGrabbable o = hand.GrabbedTarget;
                if (o != null && o.IsBeingHeld && o.gameObject.activeInHierarchy) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// GameObject.Find returns only active objects, and only a collider on the named object
        /// itself is taken; duplicates are skipped.
        /// </summary>
        private void CachePlayerCols()
        {
            string[] names = new string[]
            {
                "PlayerUpperChest",
                "PlayerPelvis",
                "PlayerHexaPelvis",
                "LocoBall",
                "Physics LeftHand",
                "Physics RightHand"
            };
            for (int i = 0; i < names.Length; i++)
            {
                GameObject g = GameObject.Find(names[i]);
                if (g == null) continue;
                Collider c = g.GetComponent<Collider>();
                if (c != null && !_playerCols.Contains(c)) _playerCols.Add(c);
            }
        }

        private HVRHandGrabber Hand(bool left)
        {
            return left ? _leftHand : _rightHand;
        }

        private Hold State(bool left)
        {
            return left ? _left : _right;
        }

        /// <summary>
        /// Prefers a camera that renders to both eyes and falls back to the first camera in the
        /// list.
        /// </summary>
        private Camera GetCam()
        {
            if (_cam != null) return _cam;
            Il2CppReferenceArray<Camera> cams = Camera.allCameras;
            if (cams == null) return null;
            for (int i = 0; i < cams.Length; i++)
            {
                if (cams[i] == null) continue;
                if (cams[i].stereoTargetEye == StereoTargetEyeMask.Both)
                {
                    _cam = cams[i];
                    break;
                }
            }
            if (_cam == null && cams.Length > 0) _cam = cams[0];
            return _cam;
        }

        /// <summary>
        /// Places the index fingertip by taking the last bone of the current pose's index finger
        /// and turning its stored position and rotation from hand space into world space. Returns
        /// false on any missing piece or exception.
        /// </summary>
        private static bool TryFinger(HVRHandGrabber hand, out Vector3 tip, out Quaternion rot)
        {
            tip = Vector3.zero;
            rot = Quaternion.identity;
            if (hand == null) return false;
            try
            {
                Il2CppHurricaneVR.Framework.Core.HandPoser.HVRHandAnimator ha = hand.HandAnimator;
                if (ha == null) return false;
                HVRHandPoseData pose = ha.CurrentPose;
                if (pose == null) return false;
                HVRPosableFingerData idx = pose.Index;
                if (idx == null) return false;
                Il2CppSystem.Collections.Generic.List<HVRPosableBoneData> bones = idx.Bones;
                if (bones == null || bones.Count == 0) return false;
                HVRPosableBoneData tipBone = bones[bones.Count - 1];
                if (tipBone == null) return false;
                Vector3 wp = hand.HandWorldPosition;
                Quaternion wr = hand.HandWorldRotation;
                tip = wp + wr * tipBone.Position;
                rot = wr * tipBone.Rotation;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The ray starts at the index fingertip and points opposite that bone's forward. Without a
        /// finger pose it keeps the hand position as origin and uses the camera's forward; with no
        /// camera it uses world forward. A near-zero direction is replaced before normalising.
        /// </summary>
        private void Aim(bool left, out Vector3 origin, out Vector3 dir, out Quaternion rot)
        {
            HVRHandGrabber hand = Hand(left);
            origin = hand != null ? hand.HandWorldPosition : Vector3.zero;
            Camera cam = GetCam();
            Vector3 fp;
            Quaternion fr;
            if (TryFinger(hand, out fp, out fr))
            {
                origin = fp;
                rot = fr;
                dir = -(rot * Vector3.forward);
            }
            else if (cam != null)
            {
                dir = cam.transform.forward;
                rot = cam.transform.rotation;
            }
            else
            {
                rot = Quaternion.identity;
                dir = Vector3.forward;
            }
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();
        }

        /// <summary>
        /// Matched as lowercase substrings, so "arm" also covers any longer name that contains it.
        /// </summary>
        private static readonly HashSet<string> BodyNames = new HashSet<string>()
        {
            "head", "jaw", "neck", "upperchest", "middlechest", "pelvis",
            "shoulder", "elbow", "hip", "knee", "foot", "arm", "leg", "thigh", "calf", "shin"
        };

        /// <summary>
        /// A SliceableBodyPart on the rigidbody or any ancestor counts first; otherwise the name
        /// decides.
        /// </summary>
        private static bool IsBodyPart(Rigidbody rb)
        {
            if (rb == null) return false;
            SliceableBodyPart sbp = rb.GetComponentInParent<SliceableBodyPart>();
            if (sbp != null) return true;
            string n = rb.name == null ? "" : rb.name.ToLowerInvariant();
            foreach (string s in BodyNames)
            {
                if (n.Contains(s)) return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the live, active enemy inside a 45° cone and 0.5..reach metres of the origin with
        /// the lowest score, where score is twice the angle plus the distance. For example, 10° at
        /// 8 m scores 28 and beats 20° at 3 m, which scores 43.
        /// </summary>
        private StickHealth PickEnemy(Vector3 origin, Vector3 dir)
        {
            StickHealth[] arr;
            try
            {
                arr = UnityEngine.Object.FindObjectsOfType<StickHealth>();
            }
            catch
            {
                return null;
            }
            if (arr == null) return null;
            float reach = Mathf.Max(4f, _range.Value);
            StickHealth best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < arr.Length; i++)
            {
                StickHealth h = arr[i];
                if (h == null) continue;
                // An enemy whose dead flag cannot be read is skipped.
                try { if (h.isDead) continue; } catch { continue; }
                if (h.gameObject == null || !h.gameObject.activeInHierarchy) continue;
                Vector3 c = h.upperChest != null ? h.upperChest.transform.position : h.transform.position;
                Vector3 to = c - origin;
                float d = to.magnitude;
                if (d < 0.5f || d > reach) continue;
                float ang = Vector3.Angle(dir, to);
                if (ang > 45f) continue;
                float score = ang * 2f + d;
                if (score >= bestScore) continue;
                bestScore = score;
                best = h;
            }
            return best;
        }

        /// <summary>
        /// Tries the head camera's gaze first and the hand ray second, so looking at an enemy wins
        /// over pointing. It gathers the enemy's body-part rigidbodies and records each one's
        /// offset from the chest so HoldFixed keeps the body's shape. It also turns gravity off,
        /// damps spin, resets this hand's distance and velocity history, and stops the enemy
        /// colliding with the player.
        /// </summary>
        private void TryGrab(bool left)
        {
            Hold state = State(left);
            if (state.active) return;
            Vector3 origin = left ? _aimOriginLeft : _aimOriginRight;
            Vector3 dir = left ? _aimDirLeft : _aimDirRight;
            Camera cam = GetCam();
            StickHealth enemy = null;
            if (cam != null) enemy = PickEnemy(cam.transform.position, cam.transform.forward);
            if (enemy == null) enemy = PickEnemy(origin, dir);
            if (enemy == null)
            {
                Write("grab miss " + (left ? "left" : "right"));
                return;
            }
            // If the best target is already held by either hand the grab fails; no second-best
            // enemy is tried.
            if ((_left.active && _left.enemy == enemy) || (_right.active && _right.enemy == enemy)) return;
            Rigidbody[] all = enemy.GetComponentsInChildren<Rigidbody>(true);
            if (all == null || all.Length == 0)
            {
                Write("grab no rigidbody");
                return;
            }
            List<Rigidbody> parts = new List<Rigidbody>();
            for (int i = 0; i < all.Length; i++)
            {
                if (IsBodyPart(all[i])) parts.Add(all[i]);
            }
            // Falls back to every rigidbody when no name or component marks any as a body part.
            Rigidbody[] rbs = parts.Count > 0 ? parts.ToArray() : all;
            Vector3 anchor = enemy.upperChest != null ? enemy.upperChest.transform.position : enemy.transform.position;
            Vector3[] offs = new Vector3[rbs.Length];
            for (int i = 0; i < rbs.Length; i++)
            {
                // offsets stays parallel to rbs; null entries get a zero offset and HoldFixed
                // skips them anyway.
                offs[i] = rbs[i] == null ? Vector3.zero : rbs[i].position - anchor;
                if (rbs[i] != null)
                {
                    rbs[i].useGravity = false;
                    rbs[i].angularVelocity *= 0.2f;
                }
            }
            state.active = true;
            state.enemy = enemy;
            state.rbs = rbs;
            state.offsets = offs;
            if (left) { _distLeft = HoldDistance(); _hasLastLeft = false; }
            else { _distRight = HoldDistance(); _hasLastRight = false; }
            state.cols.Clear();
            Il2CppArrayBase<Collider> cols = enemy.GetComponentsInChildren<Collider>(true);
            if (cols != null)
            {
                // Only the first 12 collider entries are used, and null entries still count toward
                // the 12.
                for (int i = 0; i < cols.Length && i < 12; i++)
                {
                    if (cols[i] == null) continue;
                    state.cols.Add(cols[i]);
                    for (int p = 0; p < _playerCols.Count; p++)
                    {
                        try { Physics.IgnoreCollision(cols[i], _playerCols[p], true); } catch { }
                    }
                }
            }
            CreateBubbles(state);
            if (_grabReady) Mci.Play("tele_grab");
            Write("grab " + (left ? "left" : "right") + " " + enemy.gameObject.name + " parts=" + rbs.Length);
        }

        /// <summary>
        /// The default 1.4 stays as is; anything below 1.2 becomes 1.2.
        /// </summary>
        private float HoldDistance()
        {
            return Mathf.Max(1.2f, _distance.Value);
        }

        /// <summary>
        /// Makes 8 small spheres without colliders that share one translucent white material, both
        /// kept in the Hold so Clear can destroy them. If the shader is missing the hold still
        /// works, just without bubbles.
        /// </summary>
        private void CreateBubbles(Hold state)
        {
            try
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null) return;
                state.bubbleMat = new Material(sh);
                state.bubbleMat.color = new Color(1f, 1f, 1f, 0.22f);
                for (int i = 0; i < 8; i++)
                {
                    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    UnityEngine.Object.Destroy(g.GetComponent<Collider>());
                    g.GetComponent<Renderer>().material = state.bubbleMat;
                    g.transform.localScale = Vector3.one * 0.03f;
                    state.bubbles.Add(g);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each bubble circles the centre horizontally at a radius of 0.14..0.30 m, bobs up to 0.28
        /// m vertically and pulses between 0.018 and 0.030 in scale. A phase step of 0.79 per index
        /// spreads them out. It is called from HoldFixed, so it runs on each physics step.
        /// </summary>
        private static void UpdateBubbles(Hold state, Vector3 center)
        {
            for (int i = 0; i < state.bubbles.Count; i++)
            {
                GameObject g = state.bubbles[i];
                if (g == null) continue;
                float t = Time.time * 1.4f + i * 0.79f;
                float r = 0.22f + 0.08f * Mathf.Sin(Time.time * 2f + i);
                g.transform.position = center + new Vector3(
                    Mathf.Cos(t) * r,
                    Mathf.Sin(Time.time * 0.8f + i) * 0.28f,
                    Mathf.Sin(t) * r);
                float s = 0.018f + 0.012f * (1f + Mathf.Sin(Time.time * 3f + i)) * 0.5f;
                g.transform.localScale = Vector3.one * s;
            }
        }

        /// <summary>
        /// Sets each part's velocity to stiffness times its offset from the target, capped at 18
        /// m/s. For example, a part 0.5 m off with stiffness 14 moves at 7 m/s. The target is the
        /// aim point at the hold distance, 0.15 m up, plus the part's grab offset, a wobble of
        /// about 2–3 cm, and a lag opposite hand motion. Gravity and collision flags are rewritten
        /// on each step, and spin is zeroed.
        /// </summary>
        private void HoldFixed(Hold state, bool left)
        {
            if (!state.active) return;
            if (state.rbs == null) return;
            Vector3 origin = left ? _aimOriginLeft : _aimOriginRight;
            Vector3 dir = left ? _aimDirLeft : _aimDirRight;
            float dist = left ? _distLeft : _distRight;
            if (dist < 0f) dist = HoldDistance();
            Vector3 tip = origin + dir * dist + Vector3.up * 0.15f;
            UpdateBubbles(state, tip);
            // Examples: a setting of 14 stays 14, 3 becomes 6, and 20 becomes 14.
            float stiff = Mathf.Clamp(Mathf.Max(_stiffness.Value, 6f), 1f, 14f);
            bool hasLast = left ? _hasLastLeft : _hasLastRight;
            Vector3 last = left ? _lastOriginLeft : _lastOriginRight;
            // origin changes only in OnUpdate, so this is the movement since the last physics step
            // divided by one fixed step, capped at 5 m/s; a second step in the same frame sees
            // zero.
            Vector3 handVel = hasLast ? (origin - last) / Mathf.Max(Time.fixedDeltaTime, 0.001f) : Vector3.zero;
            handVel = Vector3.ClampMagnitude(handVel, 5f);
            if (left) { _lastOriginLeft = origin; _hasLastLeft = true; }
            else { _lastOriginRight = origin; _hasLastRight = true; }
            float t = Time.time;
            for (int i = 0; i < state.rbs.Length; i++)
            {
                Rigidbody rb = state.rbs[i];
                if (rb == null) continue;
                rb.useGravity = false;
                rb.detectCollisions = true;
                Vector3 wobble = new Vector3(
                    Mathf.Sin(t * 2f + i * 0.7f) * 0.022f,
                    Mathf.Cos(t * 1.7f + i * 0.9f) * 0.028f,
                    Mathf.Sin(t * 1.3f + i * 0.5f) * 0.02f);
                // Each part lags by 0.025–0.049 times hand velocity, depending on its index mod 5,
                // capped at 0.25 m, so the parts trail unevenly.
                Vector3 drag = -handVel * (0.025f + (i % 5) * 0.006f);
                drag = Vector3.ClampMagnitude(drag, 0.25f);
                Vector3 target = tip + state.offsets[i] + wobble + drag;
                Vector3 v = (target - rb.position) * stiff;
                rb.velocity = Vector3.ClampMagnitude(v, 18f);
                rb.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Ignores hands that hold nothing.
        /// </summary>
        private void Drop(bool left, bool launched)
        {
            Hold state = State(left);
            if (!state.active) return;
            Restore(state);
            Clear(state);
            Write("drop " + (left ? "left" : "right") + " launched=" + launched);
        }

        /// <summary>
        /// Sends every held part along the aim at the clamped force, plus half the hand velocity
        /// (itself capped at 6 m/s) and 2 m/s upward. It adds a 6 rad/s tumble about the axis
        /// across the aim and up. The first non-null part becomes the impact probe UpdateFlying
        /// watches for 1.5 s, and then the hold is restored and cleared.
        /// </summary>
        private void Launch(bool left, HVRController ctrl)
        {
            Hold state = State(left);
            if (!state.active || state.rbs == null) return;
            Vector3 dir = left ? _aimDirLeft : _aimDirRight;
            float force = Mathf.Clamp(Mathf.Max(_throwForce.Value, 30f), 1f, 80f);
            Vector3 handVel = Vector3.zero;
            if (ctrl != null)
            {
                try { handVel = ctrl.Velocity; } catch { }
                handVel = Vector3.ClampMagnitude(handVel, 6f);
            }
            for (int i = 0; i < state.rbs.Length; i++)
            {
                Rigidbody rb = state.rbs[i];
                if (rb == null) continue;
                rb.useGravity = true;
                rb.detectCollisions = true;
                // With force 30 and a still hand, each part leaves at 30 m/s along the aim plus 2
                // m/s up.
                rb.velocity = dir * force + handVel * 0.5f + Vector3.up * 2f;
                rb.angularVelocity = Vector3.Cross(dir, Vector3.up) * 6f;
            }
            Rigidbody first = null;
            for (int i = 0; i < state.rbs.Length; i++)
            {
                if (state.rbs[i] != null) { first = state.rbs[i]; break; }
            }
            if (first != null)
            {
                _flying.Add(new Flying { enemy = state.enemy, rb = first, rbs = state.rbs, life = 1.5f });
            }
            if (_throwReady) Mci.Play("tele_throw");
            Write("launch " + (left ? "left" : "right") + " force=" + force);
            Restore(state);
            Clear(state);
        }

        /// <summary>
        /// Turns gravity and collisions back on for every held part and lets the recorded enemy
        /// colliders touch the current player colliders again.
        /// </summary>
        private void Restore(Hold state)
        {
            if (state.rbs != null)
            {
                for (int i = 0; i < state.rbs.Length; i++)
                {
                    Rigidbody rb = state.rbs[i];
                    if (rb == null) continue;
                    rb.useGravity = true;
                    rb.detectCollisions = true;
                }
            }
            for (int i = 0; i < state.cols.Count; i++)
            {
                if (state.cols[i] == null) continue;
                for (int p = 0; p < _playerCols.Count; p++)
                {
                    try { Physics.IgnoreCollision(state.cols[i], _playerCols[p], false); } catch { }
                }
            }
        }

        /// <summary>
        /// Changes no physics; call Restore first or the parts stay weightless and the player
        /// collisions stay ignored.
        /// </summary>
        private static void Clear(Hold state)
        {
            state.active = false;
            state.enemy = null;
            state.rbs = null;
            state.offsets = null;
            state.cols.Clear();
            for (int i = 0; i < state.bubbles.Count; i++)
            {
                if (state.bubbles[i] != null) { try { UnityEngine.Object.Destroy(state.bubbles[i]); } catch { } }
            }
            state.bubbles.Clear();
            if (state.bubbleMat != null) { try { UnityEngine.Object.Destroy(state.bubbleMat); } catch { } }
            state.bubbleMat = null;
            state.releaseTimer = 0f;
        }

        /// <summary>
        /// Adds one line per call, prefixed with the local time as HH:mm:ss.
        /// </summary>
        private static void Write(string s)
        {
            try
            {
                File.AppendAllText(LogPath, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\n");
            }
            catch { }
        }

        /// <summary>
        /// A thrown enemy: rb is the probe whose speed and ray decide impact, rbs are all the parts
        /// that bounce, and life is the seconds left to watch.
        /// </summary>
        private sealed class Flying
        {
            public StickHealth enemy;
            public Rigidbody rb;
            public Rigidbody[] rbs;
            public float life;
        }

        /// <summary>
        /// One hand's hold: rbs and offsets are parallel arrays read together in HoldFixed, cols
        /// are the colliders whose player collisions were turned off, and a releaseTimer above 0
        /// means a drop is pending.
        /// </summary>
        private sealed class Hold
        {
            public bool active;
            public StickHealth enemy;
            public Rigidbody[] rbs;
            public Vector3[] offsets;
            public List<Collider> cols = new List<Collider>();
            public List<GameObject> bubbles = new List<GameObject>();
            public Material bubbleMat;
            public float releaseTimer;
        }
    }
}
