/*
 * Copies _len G2EVENT structs out of the native array at _events. Each element sits
 * Marshal.SizeOf(G2EVENT) bytes after the one before it.
 */
using System;
using System.Runtime.InteropServices;

namespace GDK
{
    public struct G2EVENT_LIST
    {
        public IntPtr _events;
        public uint _len;

        public G2EVENT[] to()
        {
            G2EVENT[] arr = new G2EVENT[_len];
            for (int i = 0; i < arr.Length; i++) {
                IntPtr ptr = new IntPtr(_events.ToInt64() + i * Marshal.SizeOf(typeof(G2EVENT)));
                arr[i] = (G2EVENT)Marshal.PtrToStructure(ptr, typeof(G2EVENT));
            }
            return arr;
        }
    }
}
