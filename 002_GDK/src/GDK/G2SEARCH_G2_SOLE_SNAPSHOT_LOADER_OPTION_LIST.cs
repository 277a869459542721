/*
 * Converts a native block of G2SEARCH_G2_SOLE_SNAPSHOT_LOADER_OPTION records, given as a pointer
 * and a count, into a managed array.
 */
using System.Runtime.InteropServices;

namespace GDK
{
  public struct G2SEARCH_G2_SOLE_SNAPSHOT_LOADER_OPTION_LIST
  {
    public System.IntPtr _options;
    public uint _len;

    public G2SEARCH_G2_SOLE_SNAPSHOT_LOADER_OPTION[] to()
    {
      G2SEARCH_G2_SOLE_SNAPSHOT_LOADER_OPTION[] result = new G2SEARCH_G2_SOLE_SNAPSHOT_LOADER_OPTION[_len];
      for (int i = 0; i < result.Length; ++i)
      {
        // The offset is the index times the marshaled size. A _len of zero gives an empty array
        // and never reads _options.
        var ptr = _options + i * Marshal.SizeOf(typeof(G2SEARCH_G2_SOLE_SNAPSHOT_LOADER_OPTION));
        result[i] = (G2SEARCH_G2_SOLE_SNAPSHOT_LOADER_OPTION)Marshal.PtrToStructure(ptr, typeof(G2SEARCH_G2_SOLE_SNAPSHOT_LOADER_OPTION));
      }
      return result;
    }
  }
}
