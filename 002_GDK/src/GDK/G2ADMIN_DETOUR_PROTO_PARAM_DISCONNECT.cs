/*
 * Two ints laid out in declared order, each holding the enum value that its trailing comment
 * names.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2ADMIN_DETOUR_PROTO_PARAM_DISCONNECT
	{
		public int reason;      /* G2DISCONNECT_REASON.TYPE */
		public int reason_user; /* G2SERVICE_LOGIN_FAIL_REASON.TYPE */
	}
}
