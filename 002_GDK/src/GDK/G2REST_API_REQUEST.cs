using GDK;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GDK
{
  /// <summary>
  /// EN: The string representation of <see cref="METHOD"/> is as follows.
  /// <br/>
  /// <br/>The HTTP conventions recommend writing methods in upper case, and every value here is upper case.
  /// <br/>A method that the HTTP specification does not define becomes UNKNOWN.
  /// <br/>
  /// <br/>JA: <see cref="METHOD"/> の文字列表現は次の通りです。
  /// <br/>
  /// <br/>HTTP の規約では全て大文字とすることを推奨していますが、ここではどの指定も大文字です。
  /// <br/>HTTP の規格上規定が存在しないメソッドは UNKNOWN となります。
  /// </summary>
  public struct G2REST_API_REQUEST
  {
    public enum METHOD
    {
      UNKNOWN,
      OPTIONS,
      GET,
      HEAD,
      POST,
      PUT,
      DELETE,
      TRACE,
      CONNECT,
    }

    public string _method;
    public string _uri;
    public Dictionary<string, string> _headers;
    public byte[] _body;

    /// <summary>
    /// EN: Set the REST API method.
    /// <br/>
    /// <br/><paramref name="method"/> To set an unspecified value, provide a numeric value that does not exist as an <see cref="METHOD"/> element.
    /// <br/>
    /// <br/>JA: RESTful API のメソッドを設定します。
    /// <br/>
    /// <br/><paramref name="method"/> 未規定の値を設定するためには <see cref="METHOD"/> の要素として存在しない数値を与えてください。
    /// </summary>
    /// <param name="method">REST API METHOD.<br/>RESTful API メソッド.</param>
    public void set_method(METHOD method) => _method = $"{method}";

    /// <summary>
    /// Every pointer in the result is native memory from AllocHGlobal or StringToHGlobalUni, and
    /// release must be called once after use. _headers must not be null, because its Count is read.
    /// </summary>
    public G2REST_API_REQUEST_V1 to()
    {
      G2REST_API_REQUEST_V1 result = new G2REST_API_REQUEST_V1();
      {
        result._method._ptr = Marshal.StringToHGlobalUni(_method);
        // Lengths count UTF-16 characters, not bytes, to match StringToHGlobalUni. A null string
        // gives length 0.
        result._method._len = (uint)(_method?.Length ?? 0);
        result._uri._ptr = Marshal.StringToHGlobalUni(_uri);
        result._uri._len = (uint)(_uri?.Length ?? 0);
        // One block holds all headers at HEADER.Size each, so three headers take 3 × Size bytes.
        result._headers._ptr = Marshal.AllocHGlobal(G2REST_API_HEADERS.HEADER.Size * _headers.Count);
        result._headers._len = (uint)_headers.Count;
        int c = 0;
        foreach (KeyValuePair<string, string> kv in _headers)
        {
          var header = new G2REST_API_HEADERS.HEADER();
          {
            header._key._ptr = Marshal.StringToHGlobalUni(kv.Key);
            header._key._len = (uint)(kv.Key?.Length ?? 0);
            header._value._ptr = Marshal.StringToHGlobalUni(kv.Value);
            header._value._len = (uint)(kv.Value?.Length ?? 0);
          }
          // c is a byte offset that grows by HEADER.Size per header, so header i lands at i ×
          // Size.
          var ptr = result._headers._ptr + c;
          Marshal.StructureToPtr(header, ptr, true);
          c += G2REST_API_HEADERS.HEADER.Size;
        }
        // A block is allocated even for a null or empty body, because release frees _body._ptr
        // unconditionally.
        result._body._ptr = Marshal.AllocHGlobal(_body?.Length ?? 0);
        result._body._len = (uint)(_body?.Length ?? 0);
        if (_body != null)
        {
          Marshal.Copy(_body, 0, result._body._ptr, (int)result._body._len);
        }
      }
      return result;
    }

    /// <summary>
    /// Pointers are not reset after freeing, so releasing the same value twice frees the same
    /// memory twice.
    /// </summary>
    public static void release(ref G2REST_API_REQUEST_V1 req)
    {
      Marshal.FreeHGlobal(req._method._ptr);
      Marshal.FreeHGlobal(req._uri._ptr);
      for (int i = 0, c = 0; i < req._headers._len; ++i)
      {
        var ptr = req._headers._ptr + c;
        G2REST_API_HEADERS.HEADER header = (G2REST_API_HEADERS.HEADER)Marshal.PtrToStructure(ptr, G2REST_API_HEADERS.HEADER.Type);
        Marshal.FreeHGlobal(header._key._ptr);
        Marshal.FreeHGlobal(header._value._ptr);
        c += G2REST_API_HEADERS.HEADER.Size;
      }
      // Freed only after the loop, because the loop reads each header from this block to free its
      // key and value.
      Marshal.FreeHGlobal(req._headers._ptr);
      Marshal.FreeHGlobal(req._body._ptr);
    }
  }
}
