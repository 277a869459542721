/*
 * Carries a disk event's raw type, number and RAID index; type casts _type to DISK_TYPE with no
 * range check.
 */
namespace GDK
{
    public struct G2EVENT_DISK
    {
        public int _type;
        public int _number;
        public int _raid_index;

        public DISK_TYPE type {
            get
            {
                return (DISK_TYPE)_type;
            }
        }

        /// <summary>
        /// Values count up from UNKNOWN = 0, so ISCSI_HDD is 9.
        /// </summary>
        public enum DISK_TYPE
        {
            UNKNOWN,
            IDE_HDD,
            SCSI_HDD,
            USB_HDD,
            IDE_CDRW,
            IDE_DVDRW,
            SW_RAID_DISK,
            FLASH_MEMORY,
            ESATA_HDD,
            ISCSI_HDD
        };
    };
}
