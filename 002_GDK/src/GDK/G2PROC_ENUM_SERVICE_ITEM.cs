/*
 * Stdcall callback type that receives service and site GUIDs by reference plus an opaque pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace GDK
{
	[UnmanagedFunctionPointer( CallingConvention.StdCall )]
	public unsafe delegate UInt32 G2PROC_ENUM_SERVICE_ITEM( ref G2GUID service, ref G2GUID site, IntPtr param );
}
