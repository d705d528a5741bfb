// Stand-in for the game's .NET script host, NOT the real thing. Function.Call models only the few natives the
// GarriBex mod needs answered for a plain single-player session (vehicle seats, weapons, health, on-screen
// text); any other native does nothing and returns its type's default.
using System;
using System.Collections.Generic;
using System.Text;
using GTA.Math;

namespace GTA.Native
{
    public class InputArgument
    {
        internal readonly object Value;
        InputArgument(object value) { Value = value; }
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(uint value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value == null ? 0 : value.Handle);
        public static implicit operator InputArgument(OutputArgument value) => new InputArgument(value);
    }

    public sealed class OutputArgument : IDisposable
    {
        /// <summary>No native the stand-in models writes an output, so every result is its type's default.</summary>
        public T GetResult<T>() => default(T);
        public void Dispose() { }
    }

    public static class Function
    {
        static readonly StringBuilder pendingText = new StringBuilder();
        static readonly Dictionary<string, int> textShownAt = new Dictionary<string, int>();

        public static void Call(Hash hash, params InputArgument[] arguments) { Native(hash, arguments); }
        public static T Call<T>(Hash hash, params InputArgument[] arguments) => Native(hash, arguments) is T value ? value : default(T);

        static object Arg(InputArgument[] a, int i) => a != null && i < a.Length && a[i] != null ? a[i].Value : null;
        static int Int(InputArgument[] a, int i) { object v = Arg(a, i); return v is int n ? n : v is uint u ? unchecked((int)u) : v is float f ? (int)f : 0; }
        static float Float(InputArgument[] a, int i) { object v = Arg(a, i); return v is float f ? f : v is int n ? n : 0f; }
        static T Find<T>(InputArgument[] a, int i) where T : Entity => World.Find(Int(a, i)) as T;

        static object Native(Hash hash, InputArgument[] a)
        {
            switch (hash)
            {
                case Hash.SET_PED_INTO_VEHICLE: { Ped ped = Find<Ped>(a, 0); Vehicle vehicle = Find<Vehicle>(a, 1); if (ped != null && vehicle != null) ped.EnterVehicle(vehicle, Int(a, 2)); return null; }
                case Hash.TASK_LEAVE_VEHICLE: case Hash.TASK_LEAVE_ANY_VEHICLE: { Ped ped = Find<Ped>(a, 0); if (ped != null) ped.LeaveVehicle(); return null; }
                case Hash.IS_PED_IN_ANY_VEHICLE: { Ped ped = Find<Ped>(a, 0); return ped != null && ped.IsInVehicle(); }
                case Hash.GET_VEHICLE_PED_IS_IN: { Ped ped = Find<Ped>(a, 0); return ped != null && ped.IsInVehicle() ? ped.CurrentVehicle.Handle : 0; }
                case Hash.GET_PED_IN_VEHICLE_SEAT: { Vehicle vehicle = Find<Vehicle>(a, 0); Ped ped = vehicle?.Occupant(Int(a, 1)); return ped == null ? 0 : ped.Handle; }
                case Hash.IS_VEHICLE_SEAT_FREE: { Vehicle vehicle = Find<Vehicle>(a, 0); return vehicle != null && vehicle.Occupant(Int(a, 1)) == null; }
                case Hash.IS_VEHICLE_DRIVEABLE: { Vehicle vehicle = Find<Vehicle>(a, 0); return vehicle != null && !vehicle.IsDead; }
                case Hash.GET_VEHICLE_ENGINE_HEALTH: { Vehicle vehicle = Find<Vehicle>(a, 0); return vehicle == null ? 0f : (float)vehicle.Health; }
                case Hash.GET_ENTITY_MODEL: { Entity entity = Find<Entity>(a, 0); return entity == null ? 0 : entity.Model.Hash; }
                case Hash.GET_ENTITY_SPEED: { Entity entity = Find<Entity>(a, 0); return entity == null ? 0f : entity.Velocity.Length(); }
                case Hash.IS_ENTITY_DEAD: { Entity entity = Find<Entity>(a, 0); return entity == null || entity.IsDead; }
                // This stub reports every named particle asset as already loaded, whereas in the
                // game this native returns false until the asset has been requested and has
                // finished loading.
                case Hash.HAS_NAMED_PTFX_ASSET_LOADED: return true;
                case Hash.GIVE_WEAPON_TO_PED: { Ped ped = Find<Ped>(a, 0); if (ped != null) ped.Weapons.Add(Int(a, 1)); return null; }
                case Hash.HAS_PED_GOT_WEAPON: { Ped ped = Find<Ped>(a, 0); return ped != null && ped.Weapons.Contains(Int(a, 1)); }
                case Hash.REMOVE_WEAPON_FROM_PED: { Ped ped = Find<Ped>(a, 0); if (ped != null) ped.Weapons.Remove(Int(a, 1)); return null; }
                case Hash.REMOVE_ALL_PED_WEAPONS: { Ped ped = Find<Ped>(a, 0); if (ped != null) ped.Weapons.Clear(); return null; }
                // The stub only prints where the explosion would be, whereas in the game this
                // native creates an explosion at that point.
                case Hash.ADD_EXPLOSION: Console.WriteLine("[host] explosion at " + new Vector3(Float(a, 0), Float(a, 1), Float(a, 2))); return null;
                // This case and the clock case below only print the requested value here, whereas
                // in the game these natives change the weather and the time of day.
                case Hash.SET_WEATHER_TYPE_NOW_PERSIST: Console.WriteLine("[host] weather: " + Arg(a, 0)); return null;
                case Hash.SET_CLOCK_TIME: Console.WriteLine("[host] clock: " + Int(a, 0).ToString("00") + ":" + Int(a, 1).ToString("00")); return null;
                // Text drawn on screen: printed when it appears, not again while it is redrawn every frame.
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT: pendingText.Clear(); return null;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME: pendingText.Append(Arg(a, 0)); return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_TEXT: ShowText(pendingText.ToString()); pendingText.Clear(); return null;
                default: return null;
            }
        }

        static void ShowText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            int now = Game.GameTime;
            if (!textShownAt.TryGetValue(text, out int last) || now - last > 500) Console.WriteLine("[host] text: " + text);
            textShownAt[text] = now;
            if (textShownAt.Count > 512) { List<string> stale = new List<string>(); foreach (KeyValuePair<string, int> entry in textShownAt) if (now - entry.Value > 500) stale.Add(entry.Key); foreach (string key in stale) textShownAt.Remove(key); }
        }
    }
}
