/*
 * Copies _len G2DEVICE_GROUP structs out of the native array at _groups, one per slot. Slot i is
 * read at _groups plus i times the marshalled size; at a 40-byte size, slot 2 is read at offset
 * 80.
 */
using System;
using System.Runtime.InteropServices;

namespace GDK
{
    public struct G2DEVICE_GROUP_LIST
    {
        public IntPtr _groups;
        public uint _len;

        public G2DEVICE_GROUP[] to()
        {
            G2DEVICE_GROUP[] arr = new G2DEVICE_GROUP[_len];
            for (int i = 0; i < arr.Length; i++) {
                IntPtr ptr = new IntPtr(_groups.ToInt64() + i * Marshal.SizeOf(typeof(G2DEVICE_GROUP)));
                arr[i] = (G2DEVICE_GROUP)Marshal.PtrToStructure(ptr, typeof(G2DEVICE_GROUP));
            }
            return arr;
        }
    }
}
