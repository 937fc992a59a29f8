// Stand-in for the script host's native call API (GTA.Native). A call goes to the handler that Natives.cs
// registers for its hash and acts on the plain world; a native without a handler returns its type's default.
using System;
using System.Collections.Generic;
using GTA.Math;

namespace GTA.Native;

public interface INativeValue
{
	ulong NativeValue { get; set; }
}

public class InputArgument
{
	internal readonly object Value;
	/// <summary>The argument as the game takes it: an integer, a handle, or a float's bits. The host keeps it in
	/// this non-public field, which parts read by reflection; a string or vector has no such value here.</summary>
	readonly ulong _data;

	public InputArgument(object value)
	{
		Value = value;
		_data = value is float f ? BitConverter.ToUInt32(BitConverter.GetBytes(f), 0)
			: value is string || value is Vector3 ? 0UL : unchecked((ulong)Long);
	}
	public InputArgument(ulong value) : this((object)value) { }

	internal long Long
	{
		get
		{
			switch (Value)
			{
				case null: return 0;
				case Entity e: return e.Handle;
				case bool b: return b ? 1 : 0;
				case INativeValue n: return unchecked((long)n.NativeValue);
				case ulong u: return unchecked((long)u);
				default: return Convert.ToInt64(Value);
			}
		}
	}
	public int Int => unchecked((int)Long);
	public uint UInt => unchecked((uint)Long);
	public float Float => Convert.ToSingle(Value);
	public bool Bool => Value is bool b ? b : Int != 0;
	public string String => Value as string;

	public static implicit operator InputArgument(bool value) => new InputArgument(value);
	public static implicit operator InputArgument(int value) => new InputArgument(value);
	public static implicit operator InputArgument(uint value) => new InputArgument(value);
	public static implicit operator InputArgument(long value) => new InputArgument(value);
	public static implicit operator InputArgument(ulong value) => new InputArgument((object)value);
	public static implicit operator InputArgument(float value) => new InputArgument(value);
	public static implicit operator InputArgument(double value) => new InputArgument((float)value);
	public static implicit operator InputArgument(string value) => new InputArgument(value);
	public static implicit operator InputArgument(Enum value) => new InputArgument(value);
	public static implicit operator InputArgument(Entity value) => new InputArgument(value);
	public static implicit operator InputArgument(Ped value) => new InputArgument(value);
	public static implicit operator InputArgument(Vehicle value) => new InputArgument(value);
	public static implicit operator InputArgument(Prop value) => new InputArgument(value);
	public static implicit operator InputArgument(Player value) => new InputArgument(value?.Handle ?? 0);
	public static implicit operator InputArgument(Blip value) => new InputArgument(value?.Handle ?? 0);
	public static implicit operator InputArgument(Model value) => new InputArgument(value.Hash);
	public static implicit operator InputArgument(Vector3 value) => new InputArgument(value);

	public override string ToString() => Value is Entity e ? $"#{e.Handle}" : Value?.ToString() ?? "null";
}

public class OutputArgument : InputArgument
{
	/// <summary>
	/// Handlers pass a result back by setting this field. In the library, the game writes the
	/// result into memory the argument points to. Here, a native with no handler, or one that sets
	/// nothing, leaves the initial value or null, and GetResult turns null into the type's default.
	/// </summary>
	internal object Result;

	public OutputArgument() : base((object)null) { }
	public OutputArgument(object initial) : base(initial) { Result = initial; }

	public T GetResult<T>() => Function.ConvertResult<T>(Result);
}

public static class Function
{
	/// <summary>Handlers by native hash; each takes the call's arguments and returns the result.</summary>
	public static readonly Dictionary<Hash, Func<InputArgument[], object>> Handlers = new Dictionary<Hash, Func<InputArgument[], object>>();

	static Function() => Natives.Register();

	public static void Call(Hash hash, params InputArgument[] arguments) => Invoke(hash, arguments);

	public static T Call<T>(Hash hash, params InputArgument[] arguments) => ConvertResult<T>(Invoke(hash, arguments));

	static object Invoke(Hash hash, InputArgument[] arguments) =>
		Handlers.TryGetValue(hash, out var handler) ? handler(arguments ?? new InputArgument[0]) : null;

	internal static T ConvertResult<T>(object result)
	{
		var type = typeof(T);
		if (result == null)
		{
			if (type == typeof(string)) return (T)(object)null;
			return default;
		}
		if (result is T ready) return ready;
		if (typeof(Entity).IsAssignableFrom(type))
		{
			var handle = Convert.ToInt32(result);
			var entity = Entity.FromHandle(handle);
			return entity is T t ? t : default;
		}
		if (type == typeof(bool)) return (T)(object)(Convert.ToInt64(result) != 0);
		if (type.IsEnum) return (T)Enum.ToObject(type, Convert.ToInt64(result));
		if (type == typeof(uint)) return (T)(object)unchecked((uint)Convert.ToInt64(result));
		if (type == typeof(int) && result is uint u) return (T)(object)unchecked((int)u);
		if (type == typeof(ulong)) return (T)(object)unchecked((ulong)Convert.ToInt64(result));
		return (T)Convert.ChangeType(result, type);
	}
}
