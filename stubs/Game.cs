// Stand-in for the game's own classes that the mod uses: enemy health, the player's references and
// the pieces its fracture system breaks.
using UnityEngine;
using Il2CppHexabodyVR.PlayerController;

namespace Il2Cpp
{
    public class StickHealth : MonoBehaviour
    {
        public enum DamageType { Impact }

        public Transform upperChest;
        public float health = 1000f;
        public bool isDead;

        public void ReceivedGeneralDamage(float damage, DamageType type, string part, GameObject source)
        {
            health -= damage;
            if (health > 0f) return;
            health = 0f;
            isDead = true;
        }
    }

    public static class PlayerStaticReferences
    {
        public static HVRHexaBodyInputs hexaInputs;
    }
}

namespace Il2CppActiveRagdoll
{
    public class SliceableBodyPart : MonoBehaviour { }
}

namespace Il2CppDinoFracture
{
    public class SliceOnInputCustom : MonoBehaviour
    {
        public bool fractured;

        public void ForceFracture() => fractured = true;
    }

    public class TransferJointsOnFractureCustom : MonoBehaviour
    {
        public float DistanceTolerance = 1f;
    }
}
