/*
 * Holds one backup result for a service and site pair; result casts the raw _result to RESULT
 * without a range check.
 */
namespace GDK
{
    public struct G2BACKUP_SITE_RESULT
    {
        public G2GUID _service;
        public G2GUID _site;
        public uint _result;

        public RESULT result
        {
            get
            {
                return (RESULT)_result;
            }
        }

        public enum RESULT
        {
            UNKNOWN_RESULT,
            SITE_OK,
            FAIL_INIT_TANGO,
            FAIL_CLIPCOPY
        }
    }
}
