// Stand-in for the bike physics engine (namespace Drasania.BMX): plain replacement so the game's code runs; not the engine's code.
// Least motion: two wheels held a wheelbase apart roll along the height map under gravity, pedal
// drive and brakes, jump, pump, lean in the air, manual and rocket. Units follow the game's track
// (wheel radius 1.185). Positive x lean tips the nose down; positive y lean jumps, negative holds down.
namespace Drasania.BMX
{
    using System;
    using UnityEngine;
    using VerletPhysics;

    public class BmxEngine
    {
        public bool throttling;
    }

    public class BmxBrakes
    {
        public bool isBraking;
    }

    public class BmxGyro
    {
        public double xLean;
        public double yLean;
        public bool manual;
        // Follows the x lean at a limited rate: the rider's current lean.
        public double tilt;
        public bool isJumping;
        public bool isHoldingDown => yLean < -0.5;

        internal double jumpRequest;
        internal double jumpTime;
        bool jumpHeld;

        public void setXlean(float lean) { xLean = Math.Max(-1, Math.Min(1, lean)); }
        public void setYlean(float lean) { yLean = Math.Max(-1, Math.Min(1, lean)); }
        public void setManual(bool on) { manual = on; }

        internal void Update(double dt)
        {
            double target = manual ? -0.5 : xLean;
            double rate = 5 * dt;
            tilt += Math.Max(-rate, Math.Min(rate, target - tilt));

            bool held = yLean > 0.5;
            if (held && !jumpHeld)
                jumpRequest = 0.2;   // a press just before landing still jumps
            jumpHeld = held;
            jumpRequest = Math.Max(0, jumpRequest - dt);
            jumpTime = Math.Max(0, jumpTime - dt);
            isJumping = jumpTime > 0;
        }

        internal void Reset()
        {
            tilt = xLean = yLean = 0;
            manual = false;
            jumpRequest = jumpTime = 0;
            isJumping = false;
        }
    }

    public class BmxRocket
    {
        public double boostTime;
        public bool isBoosting => boostTime > 0;

        public void Fire() { boostTime = 1.0; }
    }

    public class BmxRider
    {
        public VerletPoint ass = new VerletPoint();
        public VerletPoint shoulder = new VerletPoint();
    }

    public class BmxBike
    {
        public VerletWheel rearWheel = new VerletWheel { radius = WheelRadius };
        public VerletWheel frontWheel = new VerletWheel { radius = WheelRadius };
        public WheelCollision rearWheelCollision = new WheelCollision();
        public WheelCollision frontWheelCollision = new WheelCollision();
        public BmxRider rider = new BmxRider();

        public double rearWheelInAirForTime;
        public double frontWheelInAirForTime;
        public double airborneForTime;
        public double groundedForTime;

        public bool rearWheelInAir => !rearWheelCollision.inContact;
        public bool frontWheelInAir => !frontWheelCollision.inContact;
        public bool airborne => rearWheelInAir && frontWheelInAir;

        public bool collisionActive { get; private set; } = true;

        // Run after the wheels have met the ground on every sub-step: a place for the game to hold
        // the bike (for example behind a start gate).
        public Action<BmxBike> extraConstraint;

        public const double WheelRadius = 1.185;
        public const double WheelBase = 4.0;

        internal HeightMap heightMap;

        public Vector2d direction => (frontWheel.position - rearWheel.position).normalized;

        // Only kept: the wheels always meet the ground, so a trick can never drop the bike through it.
        public void SetCollisionActive(bool active) { collisionActive = active; }

        public void ScaleVelocity(float scale)
        {
            foreach (var w in new[] { rearWheel, frontWheel })
            {
                w.oldPosition = w.position - (w.position - w.oldPosition) * scale;
                w.velocity = w.velocity * scale;
                w.angularVelocity *= scale;
            }
        }

        public void ClearVelocity()
        {
            rearWheel.FullStop();
            frontWheel.FullStop();
        }

        public void SatisfyConstraints()
        {
            for (int i = 0; i < 3; i++)
            {
                Vector2d d = frontWheel.position - rearWheel.position;
                double len = d.length;
                if (len > 1e-9)
                {
                    Vector2d fix = d * (0.5 * (len - WheelBase) / len);
                    rearWheel.position = rearWheel.position + fix;
                    frontWheel.position = frontWheel.position - fix;
                }
                if (heightMap != null)
                {
                    rearWheelCollision.inContact = heightMap.Collide(ref rearWheel.position, rearWheel.radius, 0.05, out rearWheelCollision.normal);
                    frontWheelCollision.inContact = heightMap.Collide(ref frontWheel.position, frontWheel.radius, 0.05, out frontWheelCollision.normal);
                }
            }
            if (extraConstraint != null)
                extraConstraint(this);
        }

        internal void Place(Vector2d centre, Vector2d dir)
        {
            rearWheel.Place(centre - dir * (WheelBase / 2));
            frontWheel.Place(centre + dir * (WheelBase / 2));
            foreach (var w in new[] { rearWheel, frontWheel })
                w.angle = w.oldAngle = w.angularVelocity = 0;
            SatisfyConstraints();
            rearWheel.oldPosition = rearWheel.position;
            frontWheel.oldPosition = frontWheel.position;
            rearWheelInAirForTime = frontWheelInAirForTime = airborneForTime = groundedForTime = 0;
            UpdateRider(0);
        }

        internal void UpdateTimers(double dt)
        {
            rearWheelInAirForTime = rearWheelInAir ? rearWheelInAirForTime + dt : 0;
            frontWheelInAirForTime = frontWheelInAir ? frontWheelInAirForTime + dt : 0;
            airborneForTime = airborne ? airborneForTime + dt : 0;
            groundedForTime = airborne ? 0 : groundedForTime + dt;
        }

        // The rider is not simulated: ass and shoulder ride on the frame and shift with the lean.
        internal void UpdateRider(double tilt)
        {
            Vector2d dir = direction, up = dir.perpendicular;
            Vector2d ass = rearWheel.position + dir * (WheelBase * (0.4 + 0.1 * tilt)) + up * 2.9;
            Vector2d shoulder = rearWheel.position + dir * (WheelBase * (0.6 + 0.15 * tilt)) + up * 5.0;
            rider.ass.oldPosition = rider.ass.position;
            rider.shoulder.oldPosition = rider.shoulder.position;
            rider.ass.position = ass;
            rider.shoulder.position = shoulder;
            rider.ass.velocity = rearWheel.velocity;
            rider.shoulder.velocity = rearWheel.velocity;
        }
    }

    public class BmxGameObject : MonoBehaviour
    {
        public BmxBike bike = new BmxBike();
        public BmxEngine engine = new BmxEngine();
        public BmxBrakes brakes = new BmxBrakes();
        public BmxGyro gyro = new BmxGyro();
        public BmxRocket rocket = new BmxRocket();

        public bool isPaused { get; set; }

        const double Gravity = 40;
        const int SubSteps = 4;

        int jumpLevel, pumpLevel, pedalLevel;

        double driveAcceleration => 30 * (1 + 0.08 * pedalLevel);
        double topSpeed => 40 * (1 + 0.05 * pedalLevel);
        double jumpSpeed => 14 * (1 + 0.05 * jumpLevel);
        double pumpGravity => Gravity * 0.5 * (1 + 0.1 * pumpLevel);
        const double BrakeDeceleration = 60;
        const double RollingResistance = 1;
        const double RocketAcceleration = 50;
        const double AirLeanAcceleration = 12;
        const double SpinDamping = 2;
        const double ManualAcceleration = 70;
        const double ManualMaxAngle = 0.35;

        public void Init(HeightMap heightMap, Quaternion startRotation, int jumpLevel, int pumpLevel, int pedalLevel)
        {
            this.jumpLevel = jumpLevel;
            this.pumpLevel = pumpLevel;
            this.pedalLevel = pedalLevel;
            // Placed before the ground is known, so the hubs start exactly a wheelbase apart.
            bike.heightMap = null;
            Reset(Vector2.zero, startRotation);
            bike.heightMap = heightMap;
        }

        // pos is the point halfway between the hubs; the rotation turns "right" into rear-to-front.
        public void Reset(Vector2 pos, Quaternion rot)
        {
            Vector3 dir = rot * Vector3.right;
            gyro.Reset();
            rocket.boostTime = 0;
            bike.Place((Vector2d)pos, new Vector2d(dir.x, dir.y).normalized);
        }

        public void UpdatePhysics()
        {
            if (isPaused)
                return;

            double dt = Time.fixedDeltaTime;
            double h = dt / SubSteps;

            bike.rearWheel.oldAngle = bike.rearWheel.angle;
            bike.frontWheel.oldAngle = bike.frontWheel.angle;

            gyro.Update(dt);
            rocket.boostTime = Math.Max(0, rocket.boostTime - dt);

            if (gyro.jumpRequest > 0 && !bike.airborne)
            {
                Vector2d n = (bike.rearWheelCollision.normal + bike.frontWheelCollision.normal).normalized;
                foreach (var w in new[] { bike.rearWheel, bike.frontWheel })
                    w.oldPosition = w.oldPosition - n * (jumpSpeed * h);
                gyro.jumpRequest = 0;
                gyro.jumpTime = 0.3;
                gyro.isJumping = true;
            }

            for (int s = 0; s < SubSteps; s++)
                Step(h);

            bike.UpdateTimers(dt);
            bike.UpdateRider(gyro.tilt);
        }

        void Step(double h)
        {
            Vector2d dir = bike.direction, up = dir.perpendicular;

            // Turning the frame: nose down for a positive lean, in the air; a manual lifts the nose on the ground.
            double spin = 0;
            Vector2d relative = (bike.frontWheel.position - bike.frontWheel.oldPosition) - (bike.rearWheel.position - bike.rearWheel.oldPosition);
            double angularVelocity = Vector2d.Dot(relative, up) / (h * BmxBike.WheelBase);
            if (bike.airborne)
            {
                spin = -gyro.xLean * AirLeanAcceleration - angularVelocity * SpinDamping;
            }
            else if (gyro.manual && bike.rearWheelCollision.inContact)
            {
                Vector2d t = Tangent(bike.rearWheelCollision.normal);
                double pitch = Math.Atan2(Vector2d.Dot(dir, t.perpendicular), Vector2d.Dot(dir, t));
                if (pitch < ManualMaxAngle)
                    spin = ManualAcceleration / (BmxBike.WheelBase / 2);
                spin -= angularVelocity * SpinDamping * 4;
            }

            MoveWheel(bike.rearWheel, bike.rearWheelCollision, true, h, dir, up * (-spin * BmxBike.WheelBase / 2));
            MoveWheel(bike.frontWheel, bike.frontWheelCollision, false, h, dir, up * (spin * BmxBike.WheelBase / 2));

            bike.SatisfyConstraints();

            foreach (var w in new[] { bike.rearWheel, bike.frontWheel })
                w.velocity = (w.position - w.oldPosition) / h;
        }

        static Vector2d Tangent(Vector2d normal) => new Vector2d(normal.y, -normal.x);

        void MoveWheel(VerletWheel w, WheelCollision c, bool driven, double h, Vector2d dir, Vector2d turn)
        {
            Vector2d v = (w.position - w.oldPosition) / h;
            Vector2d a = new Vector2d(0, -(Gravity + (gyro.isHoldingDown ? pumpGravity : 0))) + turn;
            if (rocket.isBoosting)
                a = a + dir * RocketAcceleration;

            if (c.inContact)
            {
                Vector2d t = Tangent(c.normal);
                double vt = Vector2d.Dot(v, t);
                // The rear wheel pushes the whole bike, so it takes the push of both wheels.
                if (driven && engine.throttling && !brakes.isBraking)
                    a = a + t * (2 * driveAcceleration * Math.Max(0, 1 - vt / topSpeed));
                double slow = (brakes.isBraking ? BrakeDeceleration : RollingResistance) * h;
                double dv = Math.Min(Math.Abs(vt), slow) * Math.Sign(vt);
                v = v - t * dv;
                w.angularVelocity = -(vt - dv) / w.radius;
            }
            else if (brakes.isBraking)
                w.angularVelocity = 0;
            else if (driven && engine.throttling)
                w.angularVelocity = Math.Max(-topSpeed / w.radius, w.angularVelocity - driveAcceleration / w.radius * h);

            w.oldPosition = w.position;
            w.position = w.position + v * h + a * (h * h);
            w.angle += w.angularVelocity * h;
        }
    }
}
