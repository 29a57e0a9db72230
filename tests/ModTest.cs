using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Shared;
using Telekinesis.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The engine stand-in is static, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Telekinesis.Tests
{
    // Each test starts the mod as the example does, in an empty scene and working folder.
    public abstract class ModTest
    {
        protected const string Settings = "UserData/MelonPreferences.cfg";
        protected const string ModDir = "Mods/Telekinesis";
        protected static readonly string LogPath = (string)typeof(Core).GetField("LogPath", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        // A grab of the enemy straight ahead with the left hand, from the README's session.
        protected static readonly string[] GrabAhead = { "enemy A 0 0 5", "look 0 -0.06 1", "aim left 0 0 1", "press left grip", "wait 1" };
        // A throw of that enemy into the one standing behind it in the hand's line, 10 m out.
        protected static readonly string[] ThrowAtB = { "stick left 1", "wait 10", "aim left 0 -0.07 1", "wait 20", "press left trigger", "wait 1" };
        // The left hold point with the hand aimed along +Z: fingertip, 1.4 m out, 0.15 m up.
        protected static readonly Vector3 HoldPoint = new Vector3(-0.2f, 1.35f, 1.8f);

        protected Host Host;

        protected ModTest()
        {
            foreach (Transform t in Object.FindObjectsOfType<Transform>()) Object.Destroy(t.gameObject);
            File.Delete(LogPath);
            Time.time = 0f;
            foreach (string dir in new[] { "UserData", "Mods" })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        protected static string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

        protected Host Start(HVRControllerType type = HVRControllerType.Oculus) => Host = new Host(type);

        protected void Run(params string[] lines)
        {
            foreach (string line in lines) Assert.Equal("", Host.Run(line));
        }

        protected static StickHealth Enemy(string name) => GameObject.Find(name).GetComponent<StickHealth>();

        protected static Rigidbody[] Parts(string name) => Enemy(name).GetComponentsInChildren<Rigidbody>().Where(r => r.name != "Weapon").ToArray();

        protected static int Spheres => Object.FindObjectsOfType<Renderer>().Length;

        protected static void WriteSettings(string entries)
        {
            Directory.CreateDirectory("UserData");
            File.WriteAllText(Settings, "[Telekinesis]\n" + entries + "\n");
        }

        protected static void WriteSound(string file, bool wave)
        {
            Directory.CreateDirectory(ModDir);
            byte[] head = System.Text.Encoding.ASCII.GetBytes(wave ? "RIFF\x24\0\0\0WAVEfmt " : "not a wave file");
            File.WriteAllBytes(Path.Combine(ModDir, file), head);
        }

        // What the MCI stand-in prints while the action runs: standard output goes to a file meanwhile.
        protected static string Played(Action action)
        {
            string path = Path.GetTempFileName();
            using (FileStream file = File.OpenWrite(path))
            {
                int saved = dup(1);
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
                try { action(); }
                finally { dup2(saved, 1); close(saved); }
            }
            return File.ReadAllText(path);
        }

        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int from, int to);
        [DllImport("libc")] private static extern int close(int fd);
    }
}
