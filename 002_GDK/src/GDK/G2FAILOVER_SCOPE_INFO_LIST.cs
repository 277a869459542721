/*
 * Copies a native array of G2FAILOVER_SCOPE_INFO, given as a start pointer and element count, into
 * a managed array, reading each element at its marshaled-size offset.
 */
using System.Runtime.InteropServices;

namespace GDK
{
  public struct G2FAILOVER_SCOPE_INFO_LIST
  {
    public System.IntPtr _infos;
    public uint _len;

    public G2FAILOVER_SCOPE_INFO[] to()
    {
      G2FAILOVER_SCOPE_INFO[] result = new G2FAILOVER_SCOPE_INFO[_len];
      for (int i = 0; i < result.Length; ++i)
      {
        var ptr = _infos + i * Marshal.SizeOf(typeof(G2FAILOVER_SCOPE_INFO));
        result[i] = (G2FAILOVER_SCOPE_INFO)Marshal.PtrToStructure(ptr, typeof(G2FAILOVER_SCOPE_INFO));
      }
      return result;
    }
  }
}
