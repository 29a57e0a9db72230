// The host's part, in place of MelonLoader and the game: loads the mod from its MelonInfo attribute,
// builds a small scene with the player's rig, and plays it from commands typed one a line (README).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppDinoFracture;
using Il2CppHexabodyVR.PlayerController;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Core.HandPoser;
using Il2CppHurricaneVR.Framework.Core.HandPoser.Data;
using Il2CppHurricaneVR.Framework.Shared;
using Object = UnityEngine.Object;

namespace Telekinesis.Example
{
    /// <summary>
    /// Makes the mod and the player's rig once, then plays the scene a fixed frame at a time;
    /// everything it builds goes into the one static scene, where GameObject.Find returns the first
    /// object of a name.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Seconds per frame and also the physics step, so wait 50 covers one second.
        /// </summary>
        public const float Step = 0.02f;

        // Name, offset from the feet or the player's origin, radius.
        private static readonly (string, Vector3, float)[] EnemyParts =
        {
            ("Head", new Vector3(0f, 1.6f, 0f), 0.12f),
            ("UpperChest", new Vector3(0f, 1.3f, 0f), 0.18f),
            ("Pelvis", new Vector3(0f, 0.95f, 0f), 0.16f),
            ("LeftLeg", new Vector3(-0.1f, 0.45f, 0f), 0.12f),
            ("RightLeg", new Vector3(0.1f, 0.45f, 0f), 0.12f),
            ("Weapon", new Vector3(0.35f, 1f, 0f), 0.1f),
        };

        /// <summary>
        /// Placed at these world positions with no parent and no Rigidbody, so Simulate never moves
        /// them.
        /// </summary>
        private static readonly (string, Vector3, float)[] PlayerParts =
        {
            ("PlayerUpperChest", new Vector3(0f, 1.3f, 0f), 0.2f),
            ("PlayerPelvis", new Vector3(0f, 0.95f, 0f), 0.15f),
            ("PlayerHexaPelvis", new Vector3(0f, 0.9f, 0f), 0.15f),
            ("LocoBall", new Vector3(0f, 0.2f, 0f), 0.2f),
            ("Physics LeftHand", new Vector3(-0.2f, 1.2f, 0.3f), 0.05f),
            ("Physics RightHand", new Vector3(0.2f, 1.2f, 0.3f), 0.05f),
        };

        public readonly MelonMod Mod;
        public readonly Camera Camera;
        public readonly HVRHexaBodyInputs Inputs;

        public Host(HVRControllerType type)
        {
            // The type comes from the Telekinesis assembly's MelonInfo attribute; without that
            // attribute info is null and this line throws.
            MelonInfoAttribute info = Assembly.Load("Telekinesis").GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.OnInitializeMelon();

            Camera = new GameObject("Camera").AddComponent<Camera>();
            Camera.transform.position = new Vector3(0f, 1.6f, 0f);
            Inputs = new GameObject("PlayerInputs").AddComponent<HVRHexaBodyInputs>();
            Inputs.LeftController = new GameObject("LeftController").AddComponent<HVRController>();
            Inputs.RightController = new GameObject("RightController").AddComponent<HVRController>();
            // Both hands share one type; Run uses it to send b and the stick to Vive's menu button
            // and trackpad.
            Inputs.LeftController.ControllerType = Inputs.RightController.ControllerType = type;
            PlayerStaticReferences.hexaInputs = Inputs;
            AddHand("LeftHand", -0.2f);
            AddHand("RightHand", 0.2f);
            foreach ((string name, Vector3 at, float radius) in PlayerParts) AddPart(name, at, radius, null);
        }

        /// <summary>
        /// A StickHealth root at the feet with six sphere parts as children, each with a Rigidbody;
        /// for feet (0, 0, 18) the chest lands at (0, 1.3, 18).
        /// </summary>
        public StickHealth AddEnemy(string name, Vector3 feet)
        {
            StickHealth enemy = new GameObject(name).AddComponent<StickHealth>();
            enemy.transform.position = feet;
            foreach ((string part, Vector3 offset, float radius) in EnemyParts)
            {
                GameObject g = AddPart(part, feet + offset, radius, enemy.transform);
                // Gravity off keeps the enemy hanging where it was placed; otherwise Simulate
                // would drop each part to y = 0.
                g.AddComponent<Rigidbody>().useGravity = false;
                if (part == "Weapon") continue;
                g.AddComponent<SliceableBodyPart>();
                g.AddComponent<SliceOnInputCustom>();
                // Show reads each enemy's position from this transform.
                if (part == "UpperChest") enemy.upperChest = g.transform;
            }
            return enemy;
        }

        private static GameObject AddPart(string name, Vector3 at, float radius, Transform parent)
        {
            GameObject g = new GameObject(name);
            g.transform.position = at;
            g.transform.parent = parent;
            g.AddComponent<Collider>().radius = radius;
            return g;
        }

        /// <summary>
        /// A hand grabber at chest height, 0.3 ahead, whose animator's pose holds a two-bone index
        /// finger placed relative to the hand.
        /// </summary>
        private static void AddHand(string name, float x)
        {
            HVRHandGrabber hand = new GameObject(name).AddComponent<HVRHandGrabber>();
            hand.transform.position = new Vector3(x, 1.2f, 0.3f);
            hand.HandAnimator = hand.gameObject.AddComponent<HVRHandAnimator>();
            HVRPosableFingerData index = new HVRPosableFingerData();
            index.Bones.Add(new HVRPosableBoneData { Position = new Vector3(0f, 0f, 0.05f) });
            // The fingertip bone faces back along the finger, so the aim comes out along the hand's forward.
            index.Bones.Add(new HVRPosableBoneData { Position = new Vector3(0f, 0f, 0.1f), Rotation = Quaternion.Euler(0f, 180f, 0f) });
            hand.HandAnimator.CurrentPose = new HVRHandPoseData { Index = index };
        }

        /// <summary>
        /// Any side but left, a typo included, gives the right controller.
        /// </summary>
        public HVRController Controller(string side) => side == "left" ? Inputs.LeftController : Inputs.RightController;

        // One frame in Unity's order.
        public void Frame()
        {
            Time.time += Step;
            Time.deltaTime = Time.unscaledDeltaTime = Time.fixedDeltaTime = Step;
            // The mod's fixed update comes before the physics step, so velocities it sets move
            // bodies in this same frame; Update follows, then coroutines are resumed once.
            Mod.OnFixedUpdate();
            Physics.Simulate(Step);
            Mod.OnUpdate();
            MelonCoroutines.Step();
        }

        // Runs one command line and returns what it prints.
        public string Run(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            // The second word is taken as a side for every command, though only press, release and
            // stick use c.
            HVRController c = w.Length > 1 ? Controller(w[1]) : null;
            bool vive = c != null && c.ControllerType == HVRControllerType.Vive;
            switch (w[0])
            {
                case "enemy": AddEnemy(w[1], Vec(w, 2)); break;
                case "look": Camera.transform.rotation = Quaternion.LookRotation(Vec(w, 1)); break;
                // Any side but left aims the right hand, which is found by object name.
                case "aim": GameObject.Find(w[1] == "left" ? "LeftHand" : "RightHand").transform.rotation = Quaternion.LookRotation(Vec(w, 2)); break;
                case "press":
                case "release":
                    bool down = w[0] == "press";
                    // grip and trigger map directly; b goes to the menu button on Vive and the
                    // secondary button otherwise; any other word returns the button list with
                    // nothing changed.
                    if (w[2] == "grip") c.GripButtonState.Active = down;
                    else if (w[2] == "trigger") c.TriggerButtonState.Active = down;
                    else if (w[2] != "b") return "buttons: grip, trigger, b";
                    else if (vive) c.MenuButtonState.Active = down;
                    else c.SecondaryButtonState.Active = down;
                    break;
                case "stick":
                    // Only the forward axis is set and x stays zero; Vive gets it on the trackpad,
                    // others on the joystick.
                    Vector2 axis = new Vector2(0f, Num(w[2]));
                    if (vive) c.TrackpadAxis = axis;
                    else c.JoystickAxis = axis;
                    break;
                case "wait":
                    // Zero or a negative count runs no frames; a count that is not a whole number
                    // throws FormatException, which Main reports.
                    for (int i = int.Parse(w[1]); i > 0; i--) Frame();
                    break;
                case "show": return Show();
                default: return "commands: enemy, look, aim, press, release, stick, wait, show, quit";
            }
            return "";
        }

        private static Vector3 Vec(string[] w, int at) => new Vector3(Num(w[at]), Num(w[at + 1]), Num(w[at + 2]));

        /// <summary>
        /// Invariant culture, so 0.3 parses the same under any locale.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// One line per enemy with its chest position, health rounded to a whole number, a dead
        /// mark and how many of its slice components report fractured, then the count of every
        /// Renderer in the scene and the crouch flag.
        /// </summary>
        private string Show()
        {
            return string.Concat(Object.FindObjectsOfType<StickHealth>().Select(e =>
                $"{e.name} at {e.upperChest.position} health {e.health:F0}{(e.isDead ? " dead" : "")} fractured " +
                e.GetComponentsInChildren<SliceOnInputCustom>().Count(s => s.fractured) + "\n"))
                + $"spheres {Object.FindObjectsOfType<Renderer>().Length} crouch {Inputs.CanCrouch}";
        }

        /// <summary>
        /// The first argument, matched without regard to case, picks the controller type, Oculus
        /// when absent; an unknown name throws before the scene is built.
        /// </summary>
        public static void Main(string[] args)
        {
            Host host = new Host(args.Length > 0 ? Enum.Parse<HVRControllerType>(args[0], true) : HVRControllerType.Oculus);
            string line;
            // Reads until input ends or a line is quit, then calls OnApplicationQuit.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    string output = host.Run(line);
                    if (output.Length > 0) Console.WriteLine(output);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("cannot read: " + line);
                }
            }
            host.Mod.OnApplicationQuit();
        }
    }
}
