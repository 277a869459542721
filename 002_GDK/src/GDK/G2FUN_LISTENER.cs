using System;
using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Native callback: wparam usually carries the channel, lparam a value or a 32-bit pointer.
	/// Keep the delegate referenced while native code may call it.
	/// </summary>
	[UnmanagedFunctionPointer( CallingConvention.StdCall )]
	public delegate int G2FUN_LISTENER( int handle, UInt32 wparam, int lparam, IntPtr uparam );
}
