/*
 * Wraps a System.Guid; GUIDLEVEL3 is the enum SOURCE._guidLevel3 stores as an SByte.
 */
using System;
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2GUID
	{
		public enum GUIDLEVEL3
		{
			GUID_NO_LEVEL3 = 0
		}

		public Guid _guid;
	}
}
