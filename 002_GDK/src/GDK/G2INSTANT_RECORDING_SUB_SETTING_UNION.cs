/*
 * Overlays three sub-setting variants at offset 0, so one block of memory holds whichever applies
 * and writing one overwrites the others.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Explicit )]
	public struct G2INSTANT_RECORDING_SUB_SETTING_UNION
	{
		[FieldOffset( 0 )]
		public G2INSTANT_RECORDING_SUB_SETTING_NVR _nvr;
		[FieldOffset( 0 )]
		public G2INSTANT_RECORDING_SUB_SETTING_HANA _hana;
		[FieldOffset( 0 )]
		public G2INSTANT_RECORDING_SUB_SETTING_TVI _tvi;
	}
}
