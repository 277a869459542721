namespace GDK
{
	public struct G2LIVE_RDS_REMOTE_CONTROL_RESPONSE
	{
		public enum VERSION
		{
			VERSION_1_0_0 = 0, // 버전
			VERSION = VERSION_1_0_0,
		}
		/// <summary>
		/// Failures are negative, but RESULT_NOT_IN_USE is 1, so &gt;= 0 does not mean OK.
		/// </summary>
		public enum RESULT
		{
			FAIL_NOTAVAILABLE = -6,		// 지원하지 않음
			FAIL_NOTFOUND = -5,		// 프로토콜이 존재하지 않음
			FAIL_NO_AUTHORITY = -4,		// 권한이 없음
			FAIL_DISABLED = -3,		// 사용 게이트웨이와 서버와 맞지 않음
			FAIL_UNSUPPORTED = -2,		// 지원하지 않는 명령
			FAIL_UNKNOWN = -1,
			RESULT_OK = 0,
			RESULT_NOT_IN_USE = 1,
		}
		/// <summary>
		/// _function is a bit set: 3 means keyboard and mouse together.
		/// </summary>
		public enum FUNTION
		{
			KEYBOARD = 0b_0000_0001, // 키보드
			MOUSE = 0b_0000_0010, // 마우스
		}
		public byte _version;
		public int _result;
		public uint _function;
		public int _type;
		public int _camera;
	}
}
