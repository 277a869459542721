/*
 * Parameters for opening audio out: codec, count, a one-byte availability flag, and two GUIDs.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	public struct G2LIVE_PARAM_AUDIO_OUT_OPEN
	{
		public G2AUDIO_CODEC_INFO _ci;
		public int _num;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _available;
		public G2GUID _root;
		public G2GUID _user;
	}
}
