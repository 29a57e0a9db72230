/*
 * Runs the mod through the host from a fresh start in each test and checks what it leaves behind.
 * It looks at the saved settings and the log, the enemies' bodies, health and fracture flags,
 * which collider pairs ignore each other, how many sphere renderers exist and whether the player
 * may crouch. Frames are 0.02 s each, so a wait of 25 is half a second.
 */
using System.IO;
using System.Linq;
using Il2CppDinoFracture;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Telekinesis.Tests
{
    // One test for each thing the mod does.
    public class FeatureTests : ModTest
    {
        [Fact]
        public void Load_SavesDefaultSettingsAndLogsInit()
        {
            // With no sound files written, starting plays nothing.
            Assert.Equal("", Played(() => Start()));
            string cfg = File.ReadAllText(Settings);
            foreach (string line in new[] { "[Telekinesis]", "Enabled = true", "Range = 14.0", "HoldDistance = 1.4", "Stiffness = 14.0", "ThrowForce = 26.0", "StickDistance = true" })
                Assert.Contains(line, cfg);
            Assert.True(Directory.Exists(ModDir));
            Assert.Contains("init grab=False throw=False", Log);
        }

        [Fact]
        public void Settings_EditedValuesAreUsedAtNextStart()
        {
            WriteSettings("Range = 20.0\nHoldDistance = 3.0\nStiffness = 3.0\nThrowForce = 50.0\nStickDistance = false");
            Start();
            Run("enemy A 0 0 18", "look 0 -0.02 1", "aim left 0 0 1", "press left grip", "stick left 1", "wait 200");
            Assert.Contains("grab left A parts=5", Log);
            // The chest ends 0.4 beyond the hold distance along z, so 0.4 + 3.0 = 3.4 shows the
            // edited distance is used and that 200 frames of full stick changed nothing with
            // StickDistance off.
            Assert.Equal(3.4f, Enemy("A").upperChest.position.z, 1);
            // Stiffness 3 is raised to the floor of 6: the spring sets 6 times the distance to the target.
            Vector3 dir = new Vector3(0.3f, 0f, 1f).normalized;
            Vector3 target = new Vector3(-0.2f, 1.35f, 0.3f) + dir * 3.1f;
            Run("aim left 0.3 0 1", "wait 1");
            // Frame runs the mod before the physics step, so the velocity set in the next frame
            // comes from the chest position read here, before that frame moves it.
            Vector3 from = Enemy("A").upperChest.position;
            Run("wait 1");
            Assert.Equal(6f, Parts("A")[1].velocity.magnitude / (target - from).magnitude, 0);
            Run("press left trigger", "wait 1");
            Assert.Contains("launch left force=50", Log);
        }

        [Fact]
        public void Grab_TakesTheEnemyInSight()
        {
            Start();
            // Grip with nothing in sight is logged as a miss; the grip is released before the real
            // grab.
            Run("press left grip", "wait 1", "release left grip", "wait 1");
            Assert.Contains("grab miss left", Log);
            Run(GrabAhead);
            Assert.Contains("grab left A parts=5", Log);
            Assert.All(Parts("A"), r => Assert.False(r.useGravity));
            Collider[] player = { GameObject.Find("PlayerUpperChest").GetComponent<Collider>(), GameObject.Find("Physics RightHand").GetComponent<Collider>() };
            Assert.All(Enemy("A").GetComponentsInChildren<Collider>(), c => Assert.All(player, p => Assert.True(Physics.GetIgnoreCollision(c, p))));
            Assert.Equal(8, Spheres);
        }

        [Fact]
        public void Hold_PullsThePartsAndBubblesToTheHoldPoint()
        {
            Start();
            Run(GrabAhead);
            Run("wait 50");
            Assert.True(Vector3.Distance(Enemy("A").upperChest.position, HoldPoint) < 0.1f);
            Assert.All(Object.FindObjectsOfType<Renderer>(), r => Assert.True(Vector3.Distance(r.transform.position, HoldPoint) < 0.45f));
            Assert.False(Host.Inputs.CanCrouch);
        }

        [Fact]
        public void Distance_StickMovesTheHeldEnemyWithinBounds()
        {
            Start();
            Run(GrabAhead);
            // From the default 1.4, full stick for 25 frames (0.5 s) adds 2.0, four units a
            // second, giving 3.4; 150 more frames would pass 8 and stop there, and 200 frames back
            // stop at the floor of 0.6.
            Run("stick left 1", "wait 25", "stick left 0", "wait 50");
            Assert.Equal(0.4f + 3.4f, Enemy("A").upperChest.position.z, 1);
            Run("stick left 1", "wait 150", "stick left 0", "wait 50");
            Assert.Equal(0.4f + 8f, Enemy("A").upperChest.position.z, 1);
            Run("stick left -1", "wait 200", "stick left 0", "wait 50");
            Assert.Equal(0.4f + 0.6f, Enemy("A").upperChest.position.z, 1);
        }

        [Fact]
        public void LetGo_DropsHalfASecondAfterGripIsReleased()
        {
            Start();
            Run(GrabAhead);
            // 25 frames make the half second: 23 after the release keep the hold, and 3 more pass
            // it.
            Run("wait 10", "release left grip", "wait 23");
            Assert.DoesNotContain("drop", Log);
            Run("wait 3");
            Assert.Contains("drop left launched=False", Log);
            Assert.All(Parts("A"), r => Assert.True(r.useGravity));
            Collider chest = GameObject.Find("PlayerUpperChest").GetComponent<Collider>();
            Assert.All(Enemy("A").GetComponentsInChildren<Collider>(), c => Assert.False(Physics.GetIgnoreCollision(c, chest)));
            Assert.Equal(0, Spheres);
            Assert.True(Host.Inputs.CanCrouch);
        }

        [Fact]
        public void ThrowAndSlam_LaunchesAlongTheAimAndDamagesOnImpact()
        {
            Start();
            Run(GrabAhead);
            Run("enemy B -0.2 0 10");
            Run(ThrowAtB);
            Assert.Contains("launch left force=30", Log);
            // Every part gets the same velocity: 30 along the normalised aim plus 2 upward.
            Vector3 expected = new Vector3(0f, -0.07f, 1f).normalized * 30f + Vector3.up * 2f;
            Assert.All(Parts("A"), r => Assert.True(Vector3.Distance(r.velocity, expected) < 0.01f));
            Collider chest = GameObject.Find("PlayerUpperChest").GetComponent<Collider>();
            Assert.All(Enemy("A").GetComponentsInChildren<Collider>(), c => Assert.False(Physics.GetIgnoreCollision(c, chest)));
            Run("wait 10");
            string slam = Log.Split('\n').Single(l => l.Contains("slam"));
            // The damage is the number after "slam A dmg=", whose 11 characters are skipped.
            int dmg = int.Parse(slam.Substring(slam.IndexOf("slam A dmg=") + 11));
            Assert.InRange(dmg, 360, 370);
            Assert.Equal(1000f - dmg, Enemy("A").health, 0);
            // After the hit the first two bodies move back toward negative z.
            Assert.All(Parts("A").Take(2), r => Assert.True(r.velocity.z < 0f));
        }

        [Fact]
        public void Crush_FracturesUpToTenPiecesAndBleeds()
        {
            Start();
            Run(GrabAhead);
            // Seven more slice components on the first five parts make twelve candidates, so the
            // limit of ten is what stops the crush.
            for (int i = 0; i < 7; i++) Parts("A")[i % 5].gameObject.AddComponent<SliceOnInputCustom>();
            Run("wait 10", "press left b", "wait 1");
            Assert.Contains("crush A parts=10", Log);
            Assert.Equal(10, Enemy("A").GetComponentsInChildren<SliceOnInputCustom>().Count(s => s.fractured));
            Assert.All(Parts("A"), r => Assert.True(r.useGravity));
            Assert.Equal(14, Spheres);
            Run("wait 15");
            // Fifteen frames after the crush the remaining renderers are partly faded, and 21 more
            // frames clear them all.
            Assert.All(Object.FindObjectsOfType<Renderer>(), r => Assert.InRange(r.material.color.a, 0.2f, 0.5f));
            Run("wait 21");
            Assert.Equal(0, Spheres);
        }

        [Fact]
        public void Sounds_PlayOnGrabThrowAndCrush()
        {
            WriteSound("grab.wav", true);
            WriteSound("throw.wav", true);
            Start();
            Assert.Contains("init grab=True throw=True", Log);
            Assert.Matches(@"^winmm: play tele_grab \S*grab.wav volume 900\n$", Played(() => Run(GrabAhead)));
            Assert.StartsWith("winmm: play tele_throw", Played(() => Run("press left trigger", "wait 1")));
            // Let go of A, place B ahead of the new look direction and grip again, so the b press
            // has something to crush.
            Run("enemy B 4 0 5", "look 4 -0.3 5", "release left trigger", "release left grip", "wait 1", "press left grip", "wait 1");
            Assert.StartsWith("winmm: play tele_throw", Played(() => Run("press left b", "wait 1")));
        }

        [Fact]
        public void Quit_GivesCrouchingBackAndClosesTheSounds()
        {
            WriteSound("grab.wav", true);
            Start();
            Run(GrabAhead);
            Host.Mod.OnApplicationQuit();
            Assert.True(Host.Inputs.CanCrouch);
            Run("release left grip", "wait 30");
            // After quit the grab still happens and is logged again, making two grab lines, but no
            // sound plays.
            Assert.Equal("", Played(() => Run("press left grip", "wait 1")));
            Assert.Equal(2, Log.Split("grab left A").Length - 1);
        }
    }
}
