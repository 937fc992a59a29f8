// Stand-in for the hooking library EasyHook: the members SixStarResponse calls (LocalHook.Create,
// LocalHook.GetProcAddress, ThreadACL.SetExclusiveACL, HookBypassAddress, Dispose). A hook records its
// target address, its delegate and its thread list, and changes no code: the target runs as before, so
// the address that bypasses the hook is the target itself. The hooks in place are listed (Installed), so
// that the host can stand in for the game calling a hooked function: the hook's delegate runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EasyHook;

/// <summary>The threads a hook is limited to (inclusive) or kept from (exclusive).</summary>
public sealed class HookAccessControl
{
	int[] entries = new int[0];

	public bool IsExclusive { get; private set; }

	public void SetExclusiveACL(int[] acl)
	{
		entries = (int[])(acl ?? throw new ArgumentNullException(nameof(acl))).Clone();
		IsExclusive = true;
	}

	public int[] GetEntries() => (int[])entries.Clone();
}

public sealed class LocalHook : IDisposable
{
	readonly HookAccessControl threadACL = new HookAccessControl();
	bool disposed;

	LocalHook() { }

	static readonly List<LocalHook> installed = new List<LocalHook>();

	/// <summary>The hooks made and not yet disposed, oldest first.</summary>
	public static LocalHook[] Installed
	{
		get { lock (installed) return installed.ToArray(); }
	}

	/// <summary>The entry point the hook was made for.</summary>
	public IntPtr TargetProc { get; private set; }

	/// <summary>The handler the hook was made with; null once disposed.</summary>
	public Delegate HookProc { get; private set; }

	public object Callback { get; private set; }

	public HookAccessControl ThreadACL => disposed ? throw new ObjectDisposedException(typeof(LocalHook).FullName) : threadACL;

	/// <summary>No code is changed, so calling the target itself bypasses the hook.</summary>
	public IntPtr HookBypassAddress => disposed ? throw new ObjectDisposedException(typeof(LocalHook).FullName) : TargetProc;

	public static LocalHook Create(IntPtr targetProc, Delegate newProc, object callback)
	{
		if (targetProc == IntPtr.Zero) throw new ArgumentException("The given function pointer does not map to executable memory.", nameof(targetProc));
		if (newProc == null) throw new ArgumentException("No delegate given.", nameof(newProc));
		var hook = new LocalHook { TargetProc = targetProc, HookProc = newProc, Callback = callback };
		lock (installed) installed.Add(hook);
		return hook;
	}

	/// <summary>
	/// The address of a library's export. In the game the library is loaded before any script runs; here it
	/// is loaded, if it is not yet, the way Mono finds a DllImport: by its name or as lib{name}.so, beside the
	/// calling assembly or this one, else on LD_LIBRARY_PATH.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static IntPtr GetProcAddress(string module, string symbol)
	{
		var names = new[] { module, "lib" + module + ".so" };
		var files = from location in new[] { Assembly.GetCallingAssembly().Location, typeof(LocalHook).Assembly.Location }
			where !string.IsNullOrEmpty(location)
			from name in names
			select Path.Combine(Path.GetDirectoryName(location), name);
		var handle = files.Where(File.Exists).Concat(names).Select(file => dlopen(file, RTLD_NOW)).FirstOrDefault(h => h != IntPtr.Zero);
		if (handle == IntPtr.Zero) throw new DllNotFoundException("The given library is not loaded into the current process.");
		var method = dlsym(handle, symbol);
		if (method == IntPtr.Zero) throw new MissingMethodException("The given method does not exist.");
		return method;
	}

	public void Dispose()
	{
		lock (installed) installed.Remove(this);
		disposed = true;
		HookProc = null;
		Callback = null;
	}

	const int RTLD_NOW = 2;

	[DllImport("libdl.so.2")]
	static extern IntPtr dlopen(string file, int mode);

	[DllImport("libdl.so.2")]
	static extern IntPtr dlsym(IntPtr handle, string symbol);
}
