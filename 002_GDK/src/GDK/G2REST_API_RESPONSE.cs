using GDK;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GDK
{
  public struct G2REST_API_RESPONSE
  {
    public enum STATUS_CODE
    {
      UNKNOWN = 0,
      CONTINUE = 100,
      SWITCHING_PROTOCOLS = 101,
      OK = 200,
      CREATED = 201,
      ACCEPTED = 202,
      NON_AUTHORITATIVE_INFORMATION = 203,
      NO_CONTENT = 204,
      NOT_MODIFIED = 304,
      BAD_REQUEST = 400,
      UNAUTHORIZED = 401,
      FORBIDDEN = 403,
      NOT_FOUND = 404,
      METHOD_NOT_ALLOWED = 405,
      INTERNAL_SERVER_ERROR = 500,
    }

    public string _status;
    public Dictionary<string, string> _headers;
    public byte[] _body;

    /// <summary>
    /// EN: Get the number code-based status code from the present <see cref="_status"/> value.
    /// <br/>
    /// <br/>The numeric values in this enumeration are the status code values for each RFC.
    /// <br/>Note that if the <see cref="_status"/> string is something that does not adhere to commonly used RFCs, <see cref="STATUS_CODE.UNKNOWN"/> will always be returned.
    /// <br/>
    /// <br/>JA: 現在の <see cref="_status"/> の値から番号コードベースのステータスコードを取得します。
    /// <br/>
    /// <br/>この列挙型にある数値は 各 RFC におけるステータスコードの値です。
    /// <br/>なお、<see cref="_status"/> の文字列が通常使われる RFC に準じないものである場合、常に <see cref="STATUS_CODE.UNKNOWN"/> が返ります。
    /// </summary>
    public STATUS_CODE code
    {
      get
      {
        // A status text that the conversion rejects gives UNKNOWN. An accepted number with no
        // matching member is still cast and passes through as that number.
        if (g2foundation.g2_rest_string_code_to_number_code(_status, out ushort result))
        {
          return (STATUS_CODE)result;
        }
        return STATUS_CODE.UNKNOWN;
      }
    }
    /// <summary>
    /// Copies status, headers and body into managed objects, so nothing here refers to resp's
    /// native memory afterwards.
    /// </summary>
    public void from(G2REST_API_RESPONSE_V1 resp)
    {
      _status = resp._status.str;
      _headers = new Dictionary<string, string>();
      for(int i = 0; i < resp._headers._len; ++i)
      {
        var ptr = resp._headers._ptr + G2REST_API_HEADERS.HEADER.Size * i;
        var elem = (G2REST_API_HEADERS.HEADER)Marshal.PtrToStructure(ptr, G2REST_API_HEADERS.HEADER.Type);
        // Indexer assignment means a repeated key keeps its last value instead of throwing.
        _headers[elem._key.str] = elem._value.str;
      }
      // The array always has _len bytes. With a null pointer it stays zero-filled, and a zero
      // length gives an empty array.
      _body = new byte[resp._body._len];
      if(resp._body._ptr != IntPtr.Zero && resp._body._len > 0u)
      {
        Marshal.Copy(resp._body._ptr, _body, 0, (int)resp._body._len);
      }
    }
  }
}
