/*
 * Builds native device-status structs by hand and checks the managed wrapper's authority and
 * panic-recording predicates and its status-array length helper.
 */
using GDK;
using Xunit;

namespace MP4Manager.Tests.Gdk
{
    public class MonitoringStatusTests
    {
        private static G2MONITORING_DEVICE_STATUS MakeStatus(int authority, uint mode)
        {
            var status = new G2MONITORING_DEVICE_STATUS { _authority = authority, _valid = true };
            status._record._mode = mode;
            // Every byte[] field gets a 64-byte array; SetValueDirect with __makeref writes into
            // the local struct itself, where SetValue would change a boxed copy.
            foreach (var field in typeof(G2MONITORING_DEVICE_STATUS).GetFields())
            {
                if (field.FieldType == typeof(byte[]))
                    field.SetValueDirect(__makeref(status), new byte[64]);
            }
            // The health arrays sit in a nested struct that the loop above does not reach.
            status._health._cameras = new byte[64];
            status._health._cameras_record = new byte[64];
            status._health._sensors = new byte[64];
            status._health._textins = new byte[64];
            status._health._fans = new byte[64];
            status._motion[0] = 1;
            status._motion[1] = 0;
            // The third motion entry is the NOT_VALUE marker, so the motion length below is 2.
            status._motion[2] = g2monitoring_device_status.NOT_VALUE;
            return status;
        }

        [Fact]
        public void Status_reads_authority_panic_bits_and_unit_count()
        {
            // Authority 0x5 has bit 0x4 set and bit 0x2 clear; mode 0x31 differs from the 0x1 of
            // the next test only in bits 0x30, which turn on both panic flags.
            var native = MakeStatus(0x5, 0x31);
            var status = new g2monitoring_device_status(ref native);

            Assert.True(status.is_authority((G2RAS_AUTHORITY.TYPE)0x4));
            Assert.False(status.is_authority((G2RAS_AUTHORITY.TYPE)0x2));
            Assert.True(status.is_panic_recording());
            Assert.True(status.is_panic_record_not_use());
            Assert.Equal(2, g2monitoring_device_status.length_of_status(status._motion.ToArray()));
            // An array with no NOT_VALUE entry counts in full.
            Assert.Equal(64, g2monitoring_device_status.length_of_status(native._alarm_in));
        }

        [Fact]
        public void Panic_bits_are_clear_for_a_plain_recording_mode()
        {
            var native = MakeStatus(0, 0x1);
            var status = new g2monitoring_device_status(ref native);

            Assert.False(status.is_panic_recording());
            Assert.False(status.is_panic_record_not_use());
            Assert.False(status.is_authority(G2RAS_AUTHORITY.TYPE.AUTHORITY_SEARCH));
        }
    }
}
