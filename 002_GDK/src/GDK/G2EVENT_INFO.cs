/*
 * Two event type enums; G2EXTERNAL_EVENT_FIRE_PARAM keeps their values in Int32 fields.
 */
namespace GDK
{
	public struct G2EVENT_INFO
	{
		public enum TYPE_LEVEL1
		{
			L1_UNKNOWN_TYPE = 0
		}

		public enum TYPE_LEVEL2
		{
			L2_UNKNOWN_TYPE = 0
		}
	}
}
