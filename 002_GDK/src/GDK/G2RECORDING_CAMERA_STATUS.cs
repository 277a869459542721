/*
 * Recording state of one camera in native sequential layout. It holds one-byte flags for video and
 * audio recording, the current REC_TYPE, a REC_FAIL_REASON code and a from-to time span.
 * REC_FAIL_REASON also includes RECORD_SUCCESS at 6, so a success is reported through the same
 * field.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2RECORDING_CAMERA_STATUS
	{
		public enum REC_TYPE
		{
			TIME_LAPSE = 0,
			EVENT = 1,
			INSTANT = 2,
			IDLE = 3
		}
		public enum REC_FAIL_REASON
		{
			VIDEO_LOSS = 0,
			DEACTIVATED = 1,
			RECORD_FAIL = 2,
			STORAGE_FULL = 3,
			DISCONNECTED = 4,
			NO_SCHEDULE = 5,
			RECORD_SUCCESS = 6
		}
		public G2GUID _camera;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _on_recording;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _on_recording_audio;
		public REC_TYPE _rec_type;
		public REC_FAIL_REASON _rec_fail_reason;
		public G2TIME _from;
		public G2TIME _to;
	}
}
