/*
 * Health snapshot of one monitored device in native sequential layout: site and admin GUIDs,
 * version text, connection and disconnect-reason codes, two one-byte flags, a MAC address, and
 * record and health states.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2MONITORING_DEVICE_HEALTH
	{
		public G2GUID _site;
		public G2GUID _admin;
		public G2STRING_64 _version;
		public int _connection;
		public uint _reason_disconnect;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _authority;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _valid;
		public G2MAC_ADDRESS _mac;
		public G2MONITORING_DEVICE_STATUS.RECORD_TYPE _record;
		public G2MONITORING_DEVICE_STATUS.HEALTH_TYPE _health;
	}
}
