/*
 * Declares callbacks of an admin detour session: connection, disconnect with a general and a
 * login-failure reason, alive-check replies and REST API responses by ref.
 */
namespace GDK
{
	public interface g2admin_detour_proto_listener
	{
		void on_g2admin_detour_proto_connected(int handle, int channel);
		void on_g2admin_detour_proto_disconnected(int handle, int channel, G2DISCONNECT_REASON.TYPE reason, G2SERVICE_LOGIN_FAIL_REASON.TYPE reason_user);
		void on_g2admin_detour_proto_receive_response_alive_check(int handle, int channel, int check);
		void on_g2admin_detour_proto_receive_rest_api(int handle, int channel, ref G2REST_API_RESPONSE res);
	}
}
