/*
 * Native pointer and uint count for a list of keyboard events.
 */
using System;

namespace GDK
{
	public struct G2LIVE_RDS_REMOTE_CONTROL_KEYBOARD_LIST
	{
		public IntPtr _list;
		public uint _len;
	}
}
