/*
 * Decode result laid out in order: an int that holds a RESULT_TYPE value, then the decoded picture
 * size.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2DECODER_VIDEO_RESULT_V3
	{
		public enum RESULT_TYPE
		{
			RESULT_OK = 0,
			RESULT_FAIL,
			RESULT_NOT_ENOUGH_BUFFER,
			RESULT_REINIT
		}

		public int _result; /* RESULT_TYPE */
		public G2SIZE _res; // decoded picture size
	}
}
