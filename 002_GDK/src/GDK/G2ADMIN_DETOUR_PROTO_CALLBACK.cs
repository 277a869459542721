/*
 * Callback kinds as an enum numbered from zero in declared order, with on_connected first.
 */
namespace GDK
{
	public struct G2ADMIN_DETOUR_PROTO_CALLBACK
	{
		public enum TYPE
		{
			on_connected = 0,
			on_disconnected,
			on_receive_alive_check,
			on_receive_rest_api
		}
	}
}
