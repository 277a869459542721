/*
 * Result codes for instant recording: 0 is success, 1 partial success, higher values failures.
 */
namespace GDK
{
	public struct G2INSTANT_RECORDING_RESULT
	{
		public enum TYPE
		{
			SUCCESS = 0,
			PARTIAL_SUCCESS,
			FAIL_NO_AUTHORITY,
			FAIL_SYSTEM_BUSY,
			FAIL_STORAGE_NOT_FOUND,
			FAIL_STORAGE_FULL,
			FAIL_PANIC_ON,
			FAIL_UNKNOWN
		}
	}
}
