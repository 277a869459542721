/*
 * Sequential-layout struct declared with no fields, so it carries no data.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2AUDIO_CODEC_INFO
	{
	}
}
