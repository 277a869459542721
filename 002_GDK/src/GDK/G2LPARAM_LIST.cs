/*
 * Native pointer to a parameter list plus its uint count.
 */
using System;

namespace GDK
{
	public struct G2LPARAM_LIST
	{
		public IntPtr _params;
		public uint _len;
	}
}
