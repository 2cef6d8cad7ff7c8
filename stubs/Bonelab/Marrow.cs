// Stand-in for Il2CppInterop's arrays and for BONELAB's Marrow rig, AI and combat classes: the rig
// parts as plain state, a jump that pushes the body up, a rig that holds its body standing unless
// ragdolled, health that takes damage, and haptics that only keep each pulse.
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays {
    public class Il2CppStructArray<T>(T[] array) where T : unmanaged {
        public readonly T[] array = array;
    }
}

namespace Il2CppSLZ.Marrow {
    public class RigManager : MonoBehaviour {
        public PhysicsRig physicsRig;
        public ControllerRig controllerRig;
        public RemapRig remapHeptaRig;

        /// <summary>Moves the rig so that its feet stand at that point, the body standing under the headset.</summary>
        public void Teleport(Vector3 feetPosition, bool zeroVelocity) {
            transform.position = feetPosition;
            physicsRig.Stand(true);
        }
    }

    public class ControllerRig : MonoBehaviour {
        public Transform headset;
        public BaseController leftController, rightController;
    }

    /// <summary>Input stand-in: the host sets the A button.</summary>
    public class BaseController : MonoBehaviour {
        public Haptor haptor = new();
        public bool aButton;

        public bool GetAButton() => aButton;
    }

    /// <summary>Haptic motor stand-in: keeps each pulse.</summary>
    public class Haptor {
        public readonly List<string> pulses = new();

        public void Haptic_Tap() => pulses.Add("tap");
        public void Haptic_Hit(float amplitude) => pulses.Add("hit " + amplitude.ToString("F2"));
    }

    public class PhysTorso {
        public Rigidbody rbPelvis, rbChest, rbNeck, rbHead;
    }

    public class PhysLimb {
        public bool shutdown;

        public void ShutdownLimb() => shutdown = true;
    }

    public class PhysHand {
        public Rigidbody rbHand, rbUpper, rbLower;
    }

    public class Hand : MonoBehaviour {
        public PhysHand physHand;
        public GameObject m_CurrentAttachedGO;

        public bool HasAttachedObject() => m_CurrentAttachedGO != null;
    }

    /// <summary>Unless ragdolled, the rig holds its body standing on the feet in its rest pose.</summary>
    public class PhysicsRig : MonoBehaviour {
        public Transform m_pelvis;
        public PhysTorso torso = new();
        public Rigidbody feet, knee;
        public float footballRadius = 0.09f;
        public Hand leftHand, rightHand;
        public PhysLimb legLf = new(), legRt = new();
        public bool ragdolled, ballLoco = true, physicalLegs, rigOn = true;
        readonly Dictionary<Rigidbody, (Vector3 Pos, Quaternion Rot)> rest = new();

        public void RagdollRig() => ragdolled = true;
        public void UnRagdollRig() => ragdolled = false;
        public void DisableBallLoco() => ballLoco = false;
        public void PhysicalLegs() => physicalLegs = true;
        public void TurnOnRig() { rigOn = true; legLf.shutdown = legRt.shutdown = false; }

        internal override void FixedUpdate() {
            if (ragdolled) Stiffen();
            else Stand(false);
        }

        /// <summary>Ragdolled, the joints keep the body in its rest shape, turned as the pelvis
        /// is turned, about its centre of mass.</summary>
        void Stiffen() {
            Vector3 com = Vector3.zero, restCom = Vector3.zero;
            float mass = 0f;
            foreach (var (rb, pose) in rest) {
                com += rb.transform.localPosition * rb.mass;
                restCom += pose.Pos * rb.mass;
                mass += rb.mass;
            }
            com /= mass;
            restCom /= mass;
            Quaternion turn = m_pelvis.localRotation * Quaternion.Inverse(rest[torso.rbPelvis].Rot);
            foreach (var (rb, pose) in rest) {
                rb.transform.localPosition = com + turn * (pose.Pos - restCom);
                rb.transform.localRotation = turn * pose.Rot;
            }
        }

        /// <summary>Every body to its rest place above the feet (with the feet too, at rest, when reset).</summary>
        internal void Stand(bool reset) {
            foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>())
                if (!rest.ContainsKey(rb)) rest[rb] = (rb.transform.localPosition, rb.transform.localRotation);
            Vector3 feetShift = reset ? Vector3.zero : feet.transform.localPosition - rest[feet].Pos;
            foreach (var (rb, pose) in rest) {
                if (rb == feet && !reset) continue;
                rb.transform.localPosition = pose.Pos + feetShift;
                rb.transform.localRotation = pose.Rot;
                rb.velocity = reset ? Vector3.zero : feet.velocity;
                rb.angularVelocity = Vector3.zero;
            }
        }
    }

    /// <summary>The game's jump: it pushes the body up.</summary>
    public class RemapRig : MonoBehaviour {
        public float jumpSpeed = 3f;

        public void Jump() {
            foreach (Rigidbody rb in GetComponent<RigManager>().physicsRig.GetComponentsInChildren<Rigidbody>())
                rb.velocity += Vector3.up * jumpSpeed;
        }
    }

    /// <summary>Routes an attack on a collider to the health of the brain it belongs to.</summary>
    public class ImpactProperties : MonoBehaviour {
        public void ReceiveAttack(Combat.Attack attack) =>
            GetComponentInParent<AI.AIBrain>()?.behaviour.health.TakeDamage(1, attack);
    }
}

namespace Il2CppSLZ.Marrow.AI {
    public class AIBrain : MonoBehaviour {
        public bool isDead;
        public BehaviourBaseNav behaviour;

        internal override void Awake() {
            base.Awake();
            behaviour = new BehaviourBaseNav { health = new SubBehaviourHealth { brain = this } };
        }
    }

    public class BehaviourBaseNav {
        public SubBehaviourHealth health;
    }

    public class SubBehaviourHealth {
        public float cur_hp = 1f;
        internal AIBrain brain;

        public void TakeDamage(int m, Combat.Attack attack) {
            cur_hp -= attack.damage;
            if (cur_hp <= 0f) brain.isDead = true;
        }
    }
}

namespace Il2CppSLZ.Marrow.Combat {
    public class Attack {
        public float damage;
        public Vector3 origin, direction, normal;
        public Collider collider;
        public Data.AttackType attackType;
    }
}

namespace Il2CppSLZ.Marrow.Data {
    public enum AttackType { None, Piercing, Blunt }
}
