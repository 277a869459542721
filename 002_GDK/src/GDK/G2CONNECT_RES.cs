using System.Runtime.InteropServices;

namespace GDK
{
	/// <summary>
	/// Why a connect call was refused. _err_dvrns is 0 unless name-service lookup failed.
	/// </summary>
	[StructLayout( LayoutKind.Sequential )]
	public struct G2CONNECT_RES
	{
		public int _err_dvrns;
	}
}
