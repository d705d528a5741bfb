// Stand-in for the game's .NET script host, not the real thing: entities are plain objects kept by World until deleted.
using System;
using GTA.Math;

namespace GTA
{
    public abstract class Entity
    {
        internal Entity(Model model, Vector3 position, float heading) { Model = model; Position = position; Heading = heading; Health = MaxHealth = 200; }
        public int Handle { get; internal set; }
        public Model Model { get; }
        public Vector3 Position { get; set; }
        /// <summary>Degrees: X pitch, Y roll, Z yaw (the heading).</summary>
        public Vector3 Rotation { get; set; }
        public float Heading { get => Rotation.Z; set => Rotation = new Vector3(Rotation.X, Rotation.Y, value); }
        /// <summary>The stand-in keeps no model offsets, so this is the position itself.</summary>
        public Vector3 PositionNoOffset { get => Position; set => Position = value; }
        public Quaternion Quaternion
        {
            get => Quaternion.LookRotation(ForwardVector, UpVector);
            set
            {
                Vector3 f = value.Rotate(new Vector3(0f, 1f, 0f)), r = value.Rotate(new Vector3(1f, 0f, 0f)), u = value.Rotate(new Vector3(0f, 0f, 1f));
                Rotation = new Vector3(Deg(System.Math.Asin(System.Math.Max(-1f, System.Math.Min(1f, f.Z)))), Deg(System.Math.Atan2(-r.Z, u.Z)), Deg(System.Math.Atan2(-f.X, f.Y)));
            }
        }
        public Vector3 ForwardVector => Axis(new Vector3(0f, 1f, 0f));
        public Vector3 RightVector => Axis(new Vector3(1f, 0f, 0f));
        Vector3 UpVector => Axis(new Vector3(0f, 0f, 1f));
        // Yaw about Z, then pitch about X, then roll about Y, applied to a local axis.
        Vector3 Axis(Vector3 v)
        {
            double p = Rad(Rotation.X), r = Rad(Rotation.Y), h = Rad(Rotation.Z);
            double x = System.Math.Cos(r) * v.X + System.Math.Sin(r) * v.Z, y = v.Y, z = -System.Math.Sin(r) * v.X + System.Math.Cos(r) * v.Z;
            double y2 = System.Math.Cos(p) * y - System.Math.Sin(p) * z, z2 = System.Math.Sin(p) * y + System.Math.Cos(p) * z;
            return new Vector3((float)(System.Math.Cos(h) * x - System.Math.Sin(h) * y2), (float)(System.Math.Sin(h) * x + System.Math.Cos(h) * y2), (float)z2);
        }
        static double Rad(float degrees) => degrees * System.Math.PI / 180.0;
        static float Deg(double radians) => (float)(radians * 180.0 / System.Math.PI);
        public Vector3 Velocity { get; set; }
        public int Health { get; set; }
        public int MaxHealth { get; set; }
        public bool IsDead => Health <= 0;
        public bool Exists() => World.Has(this);
        public void Delete() => World.Remove(this, Kind);
        internal abstract string Kind { get; }
        public override bool Equals(object obj) => obj is Entity e && e.Handle == Handle;
        public override int GetHashCode() => Handle;
        public static bool operator ==(Entity a, Entity b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !(a == b);
    }

    public sealed class Ped : Entity
    {
        internal Ped(Model model, Vector3 position, float heading) : base(model, position, heading) { }
        internal override string Kind => "ped";
        Vehicle vehicle;
        public Vehicle CurrentVehicle { get => vehicle != null && vehicle.Exists() ? vehicle : null; internal set => vehicle = value; }
        public bool IsInVehicle() => CurrentVehicle != null;
        public int Armor { get; set; }
        public bool IsInvincible { get; set; }
    }

    public sealed class Vehicle : Entity
    {
        internal Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading) { Health = MaxHealth = 1000; }
        internal override string Kind => "vehicle";
    }

    public sealed class Prop : Entity
    {
        internal Prop(Model model, Vector3 position) : base(model, position, 0f) { }
        internal override string Kind => "prop";
    }
}
