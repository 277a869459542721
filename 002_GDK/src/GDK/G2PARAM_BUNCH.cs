/*
 * Native pointer to a parameter block plus its uint count.
 */
using System;

namespace GDK
{
	public struct G2PARAM_BUNCH
	{
		public IntPtr _params;
		public uint _len;
	}
}
