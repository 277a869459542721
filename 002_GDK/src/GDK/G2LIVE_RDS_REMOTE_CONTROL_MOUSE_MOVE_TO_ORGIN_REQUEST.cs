/*
 * Versioned request carrying a float position; VERSION equals VERSION_1_0_0, which is 0.
 */
namespace GDK
{
	public struct G2LIVE_RDS_REMOTE_CONTROL_MOUSE_MOVE_TO_ORGIN_REQUEST
	{
		public enum VERSION
		{
			VERSION_1_0_0 = 0, // 버전
			VERSION = VERSION_1_0_0,
		}
		public byte _version;
		public G2POINT_F _position;
	}
}
