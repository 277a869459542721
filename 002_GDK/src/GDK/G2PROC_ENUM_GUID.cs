/*
 * Stdcall callback type that takes a GUID by reference and an opaque pointer, and returns a uint.
 */
using System;
using System.Runtime.InteropServices;

namespace GDK
{
	[UnmanagedFunctionPointer( CallingConvention.StdCall )]
	public unsafe delegate UInt32 G2PROC_ENUM_GUID( ref G2GUID guid, IntPtr param );
}
