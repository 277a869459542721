/*
 * Pairs a native pointer with a uint length for a list of instant-record settings.
 */
using System;

namespace GDK
{
	public struct G2INSTANT_RECORD_SETTING_LIST
	{
		public IntPtr _list;
		public uint _len;
	}
}
