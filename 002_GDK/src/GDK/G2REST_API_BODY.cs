/*
 * Native pointer and uint length for a REST message body.
 */
using System;

namespace GDK
{
	public struct G2REST_API_BODY
	{
		public IntPtr _ptr;
		public uint _len;
	}
}
