/*
 * Mirrors one search log record for marshaling, with fixed-size inline arrays whose lengths come
 * from SizeConst. It exposes the two event-level integers as G2EVENT_INFO enum types.
 */
using System.Runtime.InteropServices;

namespace GDK
{
  public struct G2SEARCH_LOG_INFO
  {
    public enum LOG_INFO
    {
      MAX_TRANS_NUMBER = 16,
      MAX_CAMERA = 16,
    }

    public int _seq_number;
    public int _rdn;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public sbyte[] _version;
    public int _event_level1;
    public int _event_level2;
    public sbyte _event_id;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    public sbyte[] _trans_number;
    public sbyte _level;
    public G2TIME _time;
    public int _msec;
    public uint _cameras;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)LOG_INFO.MAX_CAMERA)]
    public ushort[] _pre_dwell;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)LOG_INFO.MAX_CAMERA)]
    public ushort[] _pst_dwell;
    public G2STRING_64 _label;
    /// <summary>
    /// Casts the raw integer without checking it, so a value with no named member still comes back
    /// as that number.
    /// </summary>
    public G2EVENT_INFO.TYPE_LEVEL1 event_level1
    {
      get
      {
        return (G2EVENT_INFO.TYPE_LEVEL1)_event_level1;
      }
    }
    public G2EVENT_INFO.TYPE_LEVEL2 event_level2
    {
      get
      {
        return (G2EVENT_INFO.TYPE_LEVEL2)_event_level2;
      }
    }
  }
}
