/*
 * Pointer-and-count pair; as a C# struct it is sequential by default even without StructLayout.
 */
using System;

namespace GDK
{
	public struct G2SCOPE_LIST
	{
		public IntPtr _scopes;
		public uint _len;
	}
}
