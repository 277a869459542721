/*
 * Holds one text-in search condition, an expression plus an AND-combination flag. Its validity
 * comes from g2search_g2.text_in_search_condition_is_valid.
 */
using System.Runtime.InteropServices;

namespace GDK
{
  public struct G2SEARCH_G2_TEXT_IN_SEARCH_OPTIONS_CONDITION
  {
    public struct EXPRESSION
    {
      public enum COMPARE_TYPE
      {
        NONE,
        LESS,
        LESS_EQUAL,
        EQUAL,
        EQUAL_MORE,
        MORE,
      }
      public G2STRING_128 _name;
      public G2STRING_128 _value;
      /// <summary>
      /// Stores a COMPARE_TYPE value as an int.
      /// </summary>
      public int _op;
      public int _column;
      public int _line;
    }
    [MarshalAs(UnmanagedType.U1)]
    public bool _combi_and;
    public EXPRESSION _exp;

    public bool valid
    {
      get
      {
        return g2search_g2.text_in_search_condition_is_valid(ref this);
      }
    }
  }
}
