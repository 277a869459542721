/*
 * Numbers the stages of a clip-copy job; no stage has code 2.
 */
namespace GDK
{
	public struct G2CLIPCOPY_JOB
	{
		public enum TYPE
		{
			READY = 0,
			MEASURE_SIZE = 1,
			FORMAT_STORAGE = 3,
			COPY_DATA = 4,
			COPY_PLAYER = 5,
			FINALIZE = 6,
		}
	}
}
