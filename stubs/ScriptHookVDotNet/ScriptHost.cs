// Stand-in for the game's .NET script host (ScriptHookVDotNet), NOT the real thing.
// It holds only the types and members the GarriBex mod calls, written from those calls alone, so the mod
// builds and can run outside the game. It behaves like a plain single-player session: the player's character
// stands at a start position, every model the mod names is valid and loads when requested, created entities
// stay where they were put until deleted, and game time follows real time since the process started.
// What the game would show or do that a reader needs to see is written to standard output, one line each,
// starting with "[host]".
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    public abstract class Script
    {
        public int Interval { get; set; }
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event EventHandler Aborted;
        // A host program drives the script through these, as the game does every frame, on a key press and on unload.
        public void RaiseTick() { Tick?.Invoke(this, EventArgs.Empty); }
        public void RaiseKeyDown(KeyEventArgs e) { KeyDown?.Invoke(this, e); }
        public void RaiseAborted() { Aborted?.Invoke(this, EventArgs.Empty); }
    }

    public static class Game
    {
        static readonly int startTick = Environment.TickCount;
        static readonly Player player = new Player();
        /// <summary>Milliseconds since the process started (first use of the host).</summary>
        public static int GameTime => unchecked(Environment.TickCount - startTick);
        public static Player Player => player;
        /// <summary>Jenkins one-at-a-time hash of the lower-case text, as the game names models and weapons.</summary>
        public static int GenerateHash(string input)
        {
            uint h = 0;
            foreach (char c in (input ?? "").ToLowerInvariant()) unchecked { h += (byte)c; h += h << 10; h ^= h >> 6; }
            unchecked { h += h << 3; h ^= h >> 11; h += h << 15; }
            return unchecked((int)h);
        }
    }

    public sealed class Player
    {
        static readonly Vector3 StartPosition = new Vector3(-1037.0f, -2737.0f, 20.2f);
        Ped character;
        public int Handle => 0;
        /// <summary>The player's ped; made again at the start position if it was ever deleted.</summary>
        public Ped Character => character != null && character.Exists() ? character : (character = World.Add(new Ped(new Model("player_zero"), StartPosition, 0f), "player ped"));
        /// <summary>Replaces the player's ped by one of the given model where the old one stood.</summary>
        public void ChangeModel(Model model)
        {
            Ped old = Character; Ped next = new Ped(model, old.Position, old.Heading);
            World.Remove(old, false); character = World.Add(next, null);
            Console.WriteLine("[host] player model changed to " + model + " (handle " + next.Handle + ")");
        }
    }

    public struct Model
    {
        static readonly HashSet<int> loaded = new HashSet<int>();
        readonly string name;
        public Model(string name) { this.name = name; Hash = Game.GenerateHash(name); }
        public Model(int hash) { name = null; Hash = hash; }
        public int Hash { get; }
        public bool IsValid => Hash != 0;
        public bool IsInCdImage => Hash != 0;
        public bool IsLoaded { get { lock (loaded) return loaded.Contains(Hash); } }
        public void Request(int timeout) { if (IsValid) lock (loaded) loaded.Add(Hash); }
        public void MarkAsNoLongerNeeded() { }
        public override string ToString() => name ?? "0x" + Hash.ToString("X8");
    }

    [Flags]
    public enum IntersectFlags { }

    public struct RaycastResult
    {
        public bool DidHit { get; }
        public Vector3 HitPosition { get; }
    }

    public static class World
    {
        static readonly Dictionary<int, Entity> entities = new Dictionary<int, Entity>();
        static int nextHandle = 256;

        /// <summary>Registers an entity under a new handle; kind null creates it silently.</summary>
        internal static T Add<T>(T entity, string kind) where T : Entity
        {
            lock (entities) { entity.Handle = nextHandle++; entities[entity.Handle] = entity; }
            if (kind != null) Console.WriteLine("[host] created " + kind + " " + entity.Model + " at " + entity.Position + " (handle " + entity.Handle + ")");
            return entity;
        }
        internal static void Remove(Entity entity, bool print)
        {
            bool removed; lock (entities) removed = entities.Remove(entity.Handle);
            if (removed && print) Console.WriteLine("[host] deleted " + entity.Kind + " " + entity.Model + " (handle " + entity.Handle + ")");
        }
        internal static Entity Find(int handle) { lock (entities) return entities.TryGetValue(handle, out Entity e) ? e : null; }
        internal static bool Has(Entity entity) { lock (entities) return entities.TryGetValue(entity.Handle, out Entity e) && ReferenceEquals(e, entity); }
        internal static List<Entity> All() { lock (entities) return new List<Entity>(entities.Values); }

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround) => Add(new Prop(model, position), "prop");
        public static Ped CreatePed(Model model, Vector3 position, float heading) => Add(new Ped(model, position, heading), "ped");
        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading) => Add(new Vehicle(model, position, heading), "vehicle");
        /// <summary>Nothing in the stand-in world has a collision shape, so a ray never hits.</summary>
        public static RaycastResult Raycast(Vector3 source, Vector3 target, IntersectFlags options, Entity ignoreEntity) => new RaycastResult();
    }
}
