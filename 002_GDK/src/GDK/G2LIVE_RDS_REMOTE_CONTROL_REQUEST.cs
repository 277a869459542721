/*
 * Remote-control request: a version byte and an int REQUEST code, ENTER 0 or LEAVE 1.
 */
namespace GDK
{
	public struct G2LIVE_RDS_REMOTE_CONTROL_REQUEST
	{
		public enum VERSION
		{
			VERSION_1_0_0 = 0, // 버전
			VERSION = VERSION_1_0_0,
		}
		public enum REQUEST
		{
			ENTER = 0, // 액션
			LEAVE = 1, // 액션
		}
		public byte _version;
		public int _type;
	}
}
