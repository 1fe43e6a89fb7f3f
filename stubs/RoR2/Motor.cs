// Stand-in for the game's character movement (CharacterMotor, KinematicCharacterController, CharacterDirection, InputBankTest): velocity, root motion and gravity over flat ground at y = 0.
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : Component
    {
        // Leaves the ground and stays off it for the given time.
        public void ForceUnground(float time = 0.1f)
        {
            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor)
                motor.Unground(time);
        }
    }
}

namespace RoR2
{
    public struct PhysForceInfo
    {
        public Vector3 force;
        // Ground stick is not modelled: on the flat ground an upward push always lifts the body.
        public bool ignoreGroundStick;
        // The push does not raise the speed along its direction past its own size.
        public bool doNotExceed;

        public static PhysForceInfo Create() => new PhysForceInfo();
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 rootMotion;
        public Vector3 moveDirection;
        public float mass = 100f;
        public float airControl = 0.25f;
        public bool isFlying;
        public bool disableAirControlUntilCollision;
        public int jumpCount;
        private float ungroundTimer;
        private KinematicCharacterMotor motor;

        public bool isGrounded { get; private set; }

        public KinematicCharacterMotor Motor
            => motor ? motor : (motor = GetComponent<KinematicCharacterMotor>() ?? gameObject.AddComponent<KinematicCharacterMotor>());

        public float walkSpeed => body ? body.moveSpeed : 7f;

        public float acceleration => body ? body.acceleration : 80f;

        private CharacterBody body => GetComponent<CharacterBody>();

        internal void Unground(float time)
        {
            isGrounded = false;
            ungroundTimer = time;
        }

        /// <summary>
        /// In this stub, alwaysApply is ignored, so every force changes velocity by force divided
        /// by mass. A mass below 1 counts as 1. For example, a force of 500 on a mass of 100 adds 5
        /// to the velocity.
        /// </summary>
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            this.disableAirControlUntilCollision |= disableAirControlUntilCollision;
            AddVelocity(force / Mathf.Max(mass, 1f));
        }

        public void ApplyForceImpulse(ref PhysForceInfo forceInfo)
        {
            Vector3 delta = forceInfo.force / Mathf.Max(mass, 1f);
            if (forceInfo.doNotExceed)
            {
                float size = delta.magnitude;
                if (size <= 0f)
                    return;
                float along = Vector3.Dot(velocity, delta / size);
                delta = delta / size * Mathf.Clamp(size - along, 0f, size);
            }
            AddVelocity(delta);
        }

        private void AddVelocity(Vector3 delta)
        {
            velocity += delta;
            if (delta.y > 0f && isGrounded)
                Unground(0.1f);
        }

        // Steers toward moveDirection × walkSpeed (less in the air), falls, moves, and lands on y = 0.
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            ungroundTimer -= dt;
            float control = isGrounded ? 1f : disableAirControlUntilCollision ? 0f : airControl;
            Vector3 target = moveDirection * walkSpeed;
            if (!isFlying)
                target.y = velocity.y;
            Vector3 change = target - velocity;
            float maxChange = acceleration * control * dt;
            velocity += change.magnitude > maxChange ? change.normalized * maxChange : change;
            if (!isGrounded && !isFlying)
                velocity += Physics.gravity * dt;
            Vector3 position = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            if (position.y <= 0f && velocity.y <= 0f && ungroundTimer <= 0f && !isFlying)
            {
                position.y = 0f;
                velocity.y = 0f;
                if (!isGrounded)
                {
                    isGrounded = true;
                    disableAirControlUntilCollision = false;
                    jumpCount = 0;
                }
            }
            else if (position.y > 0f)
                isGrounded = false;
            transform.position = position;
        }
    }

    // Turns the model base (or the body) toward moveVector at turnSpeed degrees a second.
    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        public float yaw;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude <= 0f)
                    return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }

        private Transform target => targetTransform ? targetTransform : transform;

        private void Start()
        {
            yaw = target.eulerAngles.y;
        }

        private void Update()
        {
            Vector3 flat = moveVector;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f)
            {
                float step = turnSpeed * Time.deltaTime;
                yaw += Mathf.Clamp(Mathf.DeltaAngle(yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg), -step, step);
            }
            Apply();
        }

        private void Apply() => target.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    // The body's inputs: the host or the AI pushes each button's state once per step.
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState jump;
        public ButtonState sprint;
        public Vector3 moveVector;
        private Vector3 _aimDirection = Vector3.forward;

        public Vector3 aimDirection
        {
            get => _aimDirection;
            set => _aimDirection = value.normalized;
        }

        public Vector3 aimOrigin
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}
