using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// A recorded span from _begin to _end.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2SCOPE
	{
		public G2SPOT _begin;
		public G2SPOT _end;
	}
}
