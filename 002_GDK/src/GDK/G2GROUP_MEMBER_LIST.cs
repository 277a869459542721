/*
 * Copies _len G2GROUP_MEMBER structs out of the native array at _members. Element i is read at
 * _members plus i times the marshalled size.
 */
using System;
using System.Runtime.InteropServices;

namespace GDK
{
    public struct G2GROUP_MEMBER_LIST
    {
        public IntPtr _members;
        public uint _len;

        public G2GROUP_MEMBER[] to()
        {
            G2GROUP_MEMBER[] arr = new G2GROUP_MEMBER[_len];
            for (int i = 0; i < arr.Length; i++) {
                IntPtr ptr = new IntPtr(_members.ToInt64() + i * Marshal.SizeOf(typeof(G2GROUP_MEMBER)));
                arr[i] = (G2GROUP_MEMBER)Marshal.PtrToStructure(ptr, typeof(G2GROUP_MEMBER));
            }
            return arr;
        }
    }
}
