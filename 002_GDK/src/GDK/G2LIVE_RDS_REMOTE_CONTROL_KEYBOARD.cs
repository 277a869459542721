/*
 * One keyboard event; FLAGS bits are OR-ed into _flags, so UP with EXTENDED gives 0x81.
 */
namespace GDK
{
	public struct G2LIVE_RDS_REMOTE_CONTROL_KEYBOARD
	{
		public enum FLAGS
		{
			EXTENDED = 0b_0000_0001, // 확장키
			ALTDOWN = 0b_0010_0000, // 알트키
			UP = 0b_1000_0000, // 키업
		}
		public uint _vk_code;
		public uint _scan_code;
		public uint _flags;
		public uint _stamp;
	}
}
