// Stand-in for the game's .NET script host, NOT the real thing: entities are plain objects that World keeps
// at the position they were given until they are deleted.
using System.Collections.Generic;
using GTA.Math;

namespace GTA
{
    public abstract class Entity
    {
        internal Entity(Model model, Vector3 position, float heading) { Model = model; Position = position; Heading = heading; Health = MaxHealth = 200; }
        internal abstract string Kind { get; }
        public int Handle { get; internal set; }
        public Model Model { get; }
        /// <summary>
        /// Position is only stored here, unlike the game, where it moves with physics: nothing
        /// applies Velocity, and a ped that enters a vehicle keeps the vehicle's position from that
        /// moment rather than following it.
        /// </summary>
        public Vector3 Position { get; set; }
        /// <summary>The stand-in keeps no model offsets, so this is the position itself.</summary>
        public Vector3 PositionNoOffset { get => Position; set => Position = value; }
        /// <summary>Degrees: X pitch, Y roll, Z yaw (the heading).</summary>
        public Vector3 Rotation { get; set; }
        public float Heading { get => Rotation.Z; set => Rotation = new Vector3(Rotation.X, Rotation.Y, value); }
        public Quaternion Quaternion
        {
            get => Quaternion.LookRotation(ForwardVector, Axis(new Vector3(0f, 0f, 1f)));
            set
            {
                Vector3 f = value.Rotate(new Vector3(0f, 1f, 0f)), r = value.Rotate(new Vector3(1f, 0f, 0f)), u = value.Rotate(new Vector3(0f, 0f, 1f));
                Rotation = new Vector3(Deg(System.Math.Asin(System.Math.Max(-1f, System.Math.Min(1f, f.Z)))), Deg(System.Math.Atan2(-r.Z, u.Z)), Deg(System.Math.Atan2(-f.X, f.Y)));
            }
        }
        public Vector3 ForwardVector => Axis(new Vector3(0f, 1f, 0f));
        public Vector3 RightVector => Axis(new Vector3(1f, 0f, 0f));
        public Vector3 Velocity { get; set; }
        public int Health { get; set; }
        public int MaxHealth { get; set; }
        public bool IsDead => Health <= 0;
        public bool Exists() => World.Has(this);
        public void Delete() => World.Remove(this, true);

        // A local axis turned by roll (about Y), then pitch (about X), then yaw (about Z).
        Vector3 Axis(Vector3 v)
        {
            double p = Rad(Rotation.X), r = Rad(Rotation.Y), h = Rad(Rotation.Z);
            double x = System.Math.Cos(r) * v.X + System.Math.Sin(r) * v.Z, y = v.Y, z = -System.Math.Sin(r) * v.X + System.Math.Cos(r) * v.Z;
            double y2 = System.Math.Cos(p) * y - System.Math.Sin(p) * z, z2 = System.Math.Sin(p) * y + System.Math.Cos(p) * z;
            return new Vector3((float)(System.Math.Cos(h) * x - System.Math.Sin(h) * y2), (float)(System.Math.Sin(h) * x + System.Math.Cos(h) * y2), (float)z2);
        }
        static double Rad(float degrees) => degrees * System.Math.PI / 180.0;
        static float Deg(double radians) => (float)(radians * 180.0 / System.Math.PI);
    }

    public sealed class Ped : Entity
    {
        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading) { }
        internal override string Kind => "ped";
        internal readonly HashSet<int> Weapons = new HashSet<int>();
        Vehicle vehicle; int seat;
        public Vehicle CurrentVehicle => vehicle != null && vehicle.Exists() ? vehicle : null;
        public bool IsInVehicle() => CurrentVehicle != null;
        public int Armor { get; set; }
        public bool IsInvincible { get; set; }
        internal int Seat => seat;
        internal void EnterVehicle(Vehicle target, int targetSeat)
        {
            // A ped already in the seat is put out first, so that Occupant finds at most one ped
            // for each seat.
            Ped previous = target.Occupant(targetSeat); if (previous != null && previous != this) previous.LeaveVehicle();
            vehicle = target; seat = targetSeat; Position = target.Position;
            System.Console.WriteLine("[host] ped " + Model + " (handle " + Handle + ") sits in vehicle " + target.Model + " (handle " + target.Handle + ") seat " + targetSeat);
        }
        internal void LeaveVehicle()
        {
            Vehicle left = CurrentVehicle; vehicle = null; if (left == null) return;
            Position = left.Position + left.RightVector * -1.5f;
            System.Console.WriteLine("[host] ped " + Model + " (handle " + Handle + ") left vehicle " + left.Model + " (handle " + left.Handle + ")");
        }
    }

    public sealed class Vehicle : Entity
    {
        internal Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading) { Health = MaxHealth = 1000; }
        internal override string Kind => "vehicle";
        /// <summary>The existing ped sitting in the seat (-1 = driver), or null.</summary>
        internal Ped Occupant(int seat)
        {
            foreach (Entity entity in World.All()) if (entity is Ped ped && ped.CurrentVehicle == this && ped.Seat == seat) return ped;
            return null;
        }
    }

    public sealed class Prop : Entity
    {
        internal Prop(Model model, Vector3 position) : base(model, position, 0f) { }
        internal override string Kind => "prop";
    }
}
