/*
 * Holds a recording device's root GUID, connection state, disconnect reason and a bunch of camera
 * statuses.
 */
using System;
using System.Runtime.InteropServices;

namespace GDK
{
    public struct G2RECORDING_DEVICE_STATUS
    {
        public G2GUID _root;
        public int _connection;
        public int _disconnect_reason;
        public G2PARAM_BUNCH _status;

        /// <summary>
        /// Copies _status._len G2RECORDING_CAMERA_STATUS structs from _status._params. Element i is
        /// read at _params plus i times the marshalled struct size.
        /// </summary>
        public G2RECORDING_CAMERA_STATUS[] status()
        {
            G2RECORDING_CAMERA_STATUS[] status_s = new G2RECORDING_CAMERA_STATUS[_status._len];
            for (int i = 0; i < status_s.Length; i++)
            {
                IntPtr ptr = new IntPtr(_status._params.ToInt64() + i * Marshal.SizeOf(typeof(G2RECORDING_CAMERA_STATUS)));
                status_s[i] = (G2RECORDING_CAMERA_STATUS)Marshal.PtrToStructure(ptr, typeof(G2RECORDING_CAMERA_STATUS));
            }

            return status_s;
        }
    };
}
