/*
 * Checks the mod's rules through scripted runs. Each test may write settings or sound files, then
 * calls Start, feeds text commands (enemy placement, look, aim, press, release, wait) to Run, and
 * asserts on the accumulated Log text and on world positions. Settings and sounds are written
 * before Start, and the startup init line shows they take effect there.
 */
using Il2CppHurricaneVR.Framework.Shared;
using UnityEngine;
using Xunit;

namespace Telekinesis.Tests
{
    // The rules and error paths the features rest on.
    public class RuleTests : ModTest
    {
        [Fact]
        public void Settings_DisabledModStaysIdle()
        {
            WriteSettings("Enabled = false");
            Start();
            Run(GrabAhead);
            Run("wait 10");
            Assert.DoesNotContain("grab ", Log);
            // The chest still at y 1.3 shows the enemy was never pulled.
            Assert.Equal(1.3f, Enemy("A").upperChest.position.y);
        }

        [Fact]
        public void Choosing_GazeComesBeforeTheHandsAim()
        {
            Start();
            // A lies along the gaze, while the left aim points at B: slope 0.8 per 1 of z reaches
            // x 4 at z 5. Taking A shows gaze wins.
            Run("enemy A 0 0 5", "enemy B 4 0 5", "look 0 -0.06 1", "aim left 0.8 0 1", "press left grip", "wait 1");
            Assert.Contains("grab left A", Log);
            // Looking straight up leaves no gaze target, so the right hand falls back to its aim
            // and takes B.
            Run("look 0 1 0", "aim right 0.8 0 1", "press right grip", "wait 1");
            Assert.Contains("grab right B", Log);
        }

        [Fact]
        public void Choosing_SkipsTheDeadTheTooNearTheTooFarAndTheTooFarOff()
        {
            Start();
            // Each enemy fails one rule: Dead is killed next, Near is 0.3 away, Far is 15 away and
            // Off sits 6 to the side. The aim points down, so the hand offers nothing either.
            Run("enemy Dead 0 0 5", "enemy Near 0 0.3 0.3", "enemy Far 0 0 15", "enemy Off 6 0 5", "look 0 0 1", "aim left 0 -1 0");
            Enemy("Dead").isDead = true;
            Run("press left grip", "wait 1");
            // With every candidate excluded, only a miss is logged.
            Assert.Contains("grab miss left", Log);
            Assert.DoesNotContain("grab left", Log);
        }

        [Fact]
        public void Grab_TakesEveryRigidbodyWhenNoneIsABodyPart()
        {
            Start();
            GameObject crate = new GameObject("Crate");
            crate.transform.position = new Vector3(0f, 1.3f, 5f);
            crate.AddComponent<Il2Cpp.StickHealth>();
            foreach (string name in new[] { "Box", "Lid" })
            {
                GameObject part = new GameObject(name);
                part.transform.parent = crate.transform;
                part.AddComponent<Rigidbody>();
            }
            Run("look 0 -0.06 1", "press left grip", "wait 1");
            // Neither child is a body part, so both Box and Lid are taken, giving parts=2.
            Assert.Contains("grab left Crate parts=2", Log);
        }

        [Fact]
        public void Grab_SecondHandDoesNotTakeTheSameEnemy()
        {
            Start();
            Run(GrabAhead);
            // A held enemy is not offered again: the right hand logs neither a grab nor a miss.
            Run("aim right 0 0 1", "press right grip", "wait 10");
            Assert.DoesNotContain("grab right", Log);
            Assert.DoesNotContain("grab miss right", Log);
        }

        [Fact]
        public void LetGo_GrippingAgainWithinHalfASecondKeepsTheHold()
        {
            Start();
            Run(GrabAhead);
            // The wait 10 gap falls inside the half-second grace, so the hold survives.
            Run("wait 10", "release left grip", "wait 10", "press left grip", "wait 50");
            Assert.DoesNotContain("drop", Log);
            Assert.True(Vector3.Distance(Enemy("A").upperChest.position, HoldPoint) < 0.1f);
            // Crouch stays blocked, showing the hold is still active.
            Assert.False(Host.Inputs.CanCrouch);
        }

        [Fact]
        public void Vive_UsesTheTrackpadAndTheMenuButton()
        {
            Start(HVRControllerType.Vive);
            Run(GrabAhead);
            HVRController left = Host.Controller("left");
            left.JoystickAxis = new Vector2(0f, 1f);
            left.SecondaryButtonState.Active = true;
            Run("wait 25");
            // Joystick up and the secondary button must not crush on Vive.
            Assert.DoesNotContain("crush", Log);
            Assert.True(Vector3.Distance(Enemy("A").upperChest.position, HoldPoint) < 0.1f);
            Run("stick left 1", "wait 25", "stick left 0", "wait 50");
            // The expected z is compared to one decimal place.
            Assert.Equal(0.4f + 3.4f, Enemy("A").upperChest.position.z, 1);
            Run("press left b", "wait 1");
            Assert.Contains("crush A", Log);
            Run("release left b", "release left grip", "wait 1", "enemy B 4 0 5", "look 4 -0.3 5", "press left grip", "wait 1");
            // A fresh enemy B shows the trackpad press also crushes.
            left.TrackpadButtonState.Active = true;
            Run("wait 1");
            Assert.Contains("crush B", Log);
        }

        [Fact]
        public void Slam_IsTakenOncePerThrow()
        {
            Start();
            Run(GrabAhead);
            Run("enemy B -0.2 -0.1 10");
            Run(ThrowAtB);
            Run("wait 10");
            Assert.Contains("slam A", Log);
            // A wall in the way of the rebound.
            GameObject wall = new GameObject("Wall");
            wall.transform.position = new Vector3(0.2f, 0.8f, 6.5f);
            wall.AddComponent<Collider>().radius = 1f;
            Run("wait 50");
            // Splitting on "slam " and counting pieces starting with A proves A slammed exactly
            // once, despite the wall in the rebound's way.
            Assert.Single(Log.Split("slam "), l => l.StartsWith("A"));
        }

        [Fact]
        public void Slam_IsNeverTakenOnThePlayersOrTheThrownEnemysOwnColliders()
        {
            Start();
            Run(GrabAhead);
            // The player's colliders, moved into the throw's path.
            GameObject.Find("Physics RightHand").transform.position = new Vector3(-0.18f, 1.36f, 6.4f);
            GameObject.Find("PlayerUpperChest").transform.position = new Vector3(-0.18f, 1.28f, 8.2f);
            Run(ThrowAtB);
            Run("wait 30");
            Assert.Contains("launch left", Log);
            // Hitting the player's own colliders never counts as a slam.
            Assert.DoesNotContain("slam", Log);
            Run("enemy B 0 0 5", "look 0 -0.06 1", "release left trigger", "release left grip", "wait 1", "press left grip", "wait 10");
            // Thrown steeply down, the head's ray ahead meets the enemy's own chest first.
            Run("aim left 0 -1 0.2", "press left trigger", "wait 30");
            Assert.Contains("launch left", Log);
            Assert.DoesNotContain("slam", Log);
        }

        [Fact]
        public void Sounds_AFileMciCannotOpenIsNeverPlayed()
        {
            // The false flag writes a grab.wav that MCI cannot open.
            WriteSound("grab.wav", false);
            WriteSound("throw.wav", true);
            Start();
            // The open failure is logged with its error code.
            Assert.Matches(@"sound open failed grab\.wav open .* -> \d+", Log);
            Assert.Contains("init grab=False throw=True", Log);
            // An empty Played result means no sound played, even though the grab itself still
            // happened.
            Assert.Equal("", Played(() => Run(GrabAhead)));
            Assert.Contains("grab left A", Log);
        }
    }
}
