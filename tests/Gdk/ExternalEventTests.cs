/*
 * Checks that the external-event fire parameter converts to its native form. Strings become BSTR
 * pointers, the two version halves become a two-byte array, and the additional data is pinned
 * through a GCHandle until releaseParam frees it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using GDK;
using Xunit;

namespace MP4Manager.Tests.Gdk
{
    public class ExternalEventTests
    {
        [Fact]
        public void Fire_param_marshals_strings_and_data_and_releases_them()
        {
            var fire = new G2ExternalEventFireParam { _label = "door" };
            fire._source._source = "gate-1";
            fire._externalElement._sourceID = "sensor";
            fire._externalElement._versionL = 1;
            fire._externalElement._versionH = 2;
            fire._externalElement._additionalData = "{\"open\":true}";

            var param = fire.toParam(out GCHandle handle);

            Assert.Equal("door", Marshal.PtrToStringBSTR(param._label));
            Assert.Equal("gate-1", Marshal.PtrToStringBSTR(param._source._source));
            // _versionL comes first, then _versionH.
            Assert.Equal(new sbyte[] { 1, 2 }, param._externalElement._version);
            var data = new byte[13];
            Marshal.Copy(param._externalElement._additionalData, data, 0, data.Length);
            Assert.Equal("{\"open\":true}", Encoding.UTF8.GetString(data));
            // The pinned buffer holds the 13 UTF-8 bytes of the JSON plus a zero byte at index 13.
            Assert.Equal(0, ((byte[])handle.Target)[13]);
            Assert.True(handle.IsAllocated);

            G2ExternalEventFireParam.releaseParam(ref param, ref handle);
            Assert.False(handle.IsAllocated);
        }

        [Fact]
        public void Empty_strings_go_out_as_null_pointers()
        {
            var param = new G2ExternalEventFireParam().toParam(out GCHandle handle);

            Assert.Equal(IntPtr.Zero, param._label);
            Assert.Equal(IntPtr.Zero, param._source._source);
            Assert.Equal(IntPtr.Zero, param._externalElement._additionalData);
            // With no data nothing is pinned, and releaseParam must still accept the unallocated
            // handle.
            Assert.False(handle.IsAllocated);
            G2ExternalEventFireParam.releaseParam(ref param, ref handle);
        }
    }
}
