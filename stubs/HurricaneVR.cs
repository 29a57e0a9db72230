// Stand-in for the VR rig's libraries, HurricaneVR and HexabodyVR: the controller states, hand
// grabbers and hand pose data the mod reads. The host sets the button states and axes.
using UnityEngine;
using Il2CppHurricaneVR.Framework.Core.HandPoser;
using Il2CppHurricaneVR.Framework.Core.HandPoser.Data;
using Il2CppHurricaneVR.Framework.Shared;

namespace Il2CppHurricaneVR.Framework.Shared
{
    public enum HVRControllerType { Oculus, Vive }

    /// <summary>
    /// HurricaneVR's button state also carries JustActivated, JustDeactivated and Value; this stub
    /// keeps only Active, so presses can't be caught on their first frame here.
    /// </summary>
    public struct HVRButtonState
    {
        public bool Active;
    }

    /// <summary>
    /// Unlike HurricaneVR, whose controller refreshes these fields from the device every frame,
    /// this stub never updates them on its own.
    /// </summary>
    public class HVRController : MonoBehaviour
    {
        public HVRControllerType ControllerType;
        public HVRButtonState GripButtonState;
        public HVRButtonState TriggerButtonState;
        public HVRButtonState SecondaryButtonState;
        public HVRButtonState TrackpadButtonState;
        public HVRButtonState MenuButtonState;
        public Vector2 JoystickAxis;
        public Vector2 TrackpadAxis;
        public Vector3 Velocity;
    }
}

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : MonoBehaviour
    {
        public bool IsBeingHeld;
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRHandGrabber : MonoBehaviour
    {
        public Il2CppHurricaneVR.Framework.Core.HVRGrabbable HeldObject;
        public Il2CppHurricaneVR.Framework.Core.HVRGrabbable GrabbedTarget;
        public HVRHandAnimator HandAnimator;

        public Vector3 HandWorldPosition => transform.position;
        public Quaternion HandWorldRotation => transform.rotation;
    }
}

namespace Il2CppHurricaneVR.Framework.Core.HandPoser
{
    public class HVRHandAnimator : MonoBehaviour
    {
        public HVRHandPoseData CurrentPose;
    }
}

namespace Il2CppHurricaneVR.Framework.Core.HandPoser.Data
{
    public class HVRHandPoseData
    {
        public HVRPosableFingerData Index;
    }

    public class HVRPosableFingerData
    {
        public Il2CppSystem.Collections.Generic.List<HVRPosableBoneData> Bones = new Il2CppSystem.Collections.Generic.List<HVRPosableBoneData>();
    }

    // Position and rotation relative to the hand.
    public class HVRPosableBoneData
    {
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
    }
}

namespace Il2CppHexabodyVR.PlayerController
{
    public class HVRHexaBodyInputs : MonoBehaviour
    {
        public bool CanCrouch = true;
        public HVRController LeftController;
        public HVRController RightController;
    }
}
