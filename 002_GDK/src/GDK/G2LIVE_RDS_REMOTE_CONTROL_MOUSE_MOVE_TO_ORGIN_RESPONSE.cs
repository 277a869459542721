/*
 * Versioned reply where VERSION aliases VERSION_1_0_0; RESULT_OK is 0 and FAIL_UNKNOWN is -1.
 */
namespace GDK
{
	public struct G2LIVE_RDS_REMOTE_CONTROL_MOUSE_MOVE_TO_ORGIN_RESPONSE
	{
		public enum VERSION
		{
			VERSION_1_0_0 = 0, // 버전
			VERSION = VERSION_1_0_0,
		}
		public enum RESULT
		{
			FAIL_UNKNOWN = -1,
			RESULT_OK = 0,
			RESULT_NOT_IN_USE = 1,
		}

		public byte _version;
		public uint _result;
	}
}
