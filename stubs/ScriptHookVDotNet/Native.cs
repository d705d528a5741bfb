// Stand-in for the game's .NET script host, not the real thing: natives the stand-in does not model return their type's default.
using System;
using GTA.Math;

namespace GTA.Native
{
    public class InputArgument
    {
        internal readonly object Value;
        InputArgument(object value) { Value = value; }
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(uint value) => new InputArgument(value);
        public static implicit operator InputArgument(long value) => new InputArgument(value);
        public static implicit operator InputArgument(ulong value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(double value) => new InputArgument((float)value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value == null ? 0 : value.Handle);
        public static implicit operator InputArgument(Model value) => new InputArgument(value.Hash);
        public static implicit operator InputArgument(OutputArgument value) => new InputArgument(value);
    }

    public sealed class OutputArgument : IDisposable
    {
        internal object Result;
        public T GetResult<T>() => Result is T value ? value : default(T);
        public void Dispose() { }
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments) { Native(hash, arguments); }
        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = Native(hash, arguments);
            if (result is T value) return value;
            return default(T);
        }

        static object Native(Hash hash, InputArgument[] a)
        {
            return null;
        }
    }
}
