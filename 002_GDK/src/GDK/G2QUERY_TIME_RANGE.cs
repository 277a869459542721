/*
 * Time range query: begin and end times plus a one-byte _day_first flag.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2QUERY_TIME_RANGE
	{
		[MarshalAs( UnmanagedType.U1 )]
		public bool _day_first;
		public G2TIME _begin;
		public G2TIME _end;
	}
}
