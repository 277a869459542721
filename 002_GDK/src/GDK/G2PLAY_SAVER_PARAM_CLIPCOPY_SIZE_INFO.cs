/*
 * Internal pairing of clip-copy size info with an int status.
 */
namespace GDK
{
	internal struct G2PLAY_SAVER_PARAM_CLIPCOPY_SIZE_INFO
	{
		public G2CLIPCOPY_SIZE_INFO _info;
		public int _status;
	}
}
