/*
 * Describes one storage disk in a layout that follows native field order. The two flags marshal as
 * single bytes, and the disk type and file system are stored as plain ints holding the nested enum
 * codes.
 */
using System.Runtime.InteropServices;

namespace GDK
{
	[StructLayout( LayoutKind.Sequential )]
	public struct G2HARD_DISK_INFO
	{
		public enum DISK_TYPE
		{
			UNKNOWN = 0,
			SCSI,
			ATAPI,
			ATA,
			TYPE_1394,
			SSA,
			FIBER,
			USB,
			RAID,
			ISCSI,
			SAS,
			SATA,
			SD,
			MMC,
			VIRTUAL,
			FILEBACKEDVIRTUAL,
			MAX,

			NETWORK = 125,
			ESATA,
			MAX_RESERVED
		}

		public enum FILE_SYSTEM
		{
			NATIVE = 0,	/* Windows using NTFS */
			GENERAL,		/* Windows using FAT */
			RAW				/* External Disk / SD Card */
		}

		public int _index;
		/// <summary>
		/// Holds a DISK_TYPE code; NETWORK restarts numbering at 125, so ESATA is 126.
		/// </summary>
		public int _disk_type;
		public int _file_system;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _enabled;
		[MarshalAs( UnmanagedType.U1 )]
		public bool _removable;
		public ulong _capacity;
		public ulong _free_space;
		public G2SCOPE _scope;
		public G2STRING_256 _path;
		public G2STRING_256 _model;
		public G2STRING_256 _serial;
	}
}
