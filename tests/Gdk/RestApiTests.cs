/*
 * Checks the REST API request and response wrappers against native memory. A request is marshalled
 * to native strings, a header array and a body, then released. A response is read from hand-built
 * native memory, and its code is parsed from the status line.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using GDK;
using Xunit;

namespace MP4Manager.Tests.Gdk
{
    public class RestApiTests
    {
        [Fact]
        public void Request_goes_to_native_strings_and_is_released()
        {
            var request = new G2REST_API_REQUEST
            {
                _uri = "/api/status",
                _headers = new Dictionary<string, string> { { "Accept", "text/plain" }, { "X-Id", "7" } },
                _body = Encoding.UTF8.GetBytes("ping"),
            };
            request.set_method(G2REST_API_REQUEST.METHOD.POST);

            // to allocates native memory, which release in the finally block frees even when an
            // assertion fails.
            var native = request.to();
            try
            {
                Assert.Equal("POST", native._method.str);
                Assert.Equal("/api/status", native._uri.str);
                Assert.Equal(2u, native._headers._len);
                // Headers are laid out back to back, so the second starts HEADER.Size bytes after
                // the first.
                var second = (G2REST_API_HEADERS.HEADER)Marshal.PtrToStructure(native._headers._ptr + G2REST_API_HEADERS.HEADER.Size, G2REST_API_HEADERS.HEADER.Type);
                Assert.Equal("X-Id", second._key.str);
                Assert.Equal("7", second._value.str);
                var body = new byte[native._body._len];
                Marshal.Copy(native._body._ptr, body, 0, body.Length);
                Assert.Equal("ping", Encoding.UTF8.GetString(body));
            }
            finally
            {
                G2REST_API_REQUEST.release(ref native);
            }
        }

        [Fact]
        public void Response_is_read_from_native_memory_with_its_status_code()
        {
            var native = new G2REST_API_RESPONSE_V1();
            native._status._ptr = Marshal.StringToHGlobalUni("HTTP/1.1 404 Not Found");
            // Lengths count UTF-16 characters, since the strings were written with
            // StringToHGlobalUni; the status line has 22.
            native._status._len = 22;
            var header = new G2REST_API_HEADERS.HEADER();
            header._key._ptr = Marshal.StringToHGlobalUni("Server");
            header._key._len = 6;
            header._value._ptr = Marshal.StringToHGlobalUni("nvr");
            header._value._len = 3;
            native._headers._ptr = Marshal.AllocHGlobal(G2REST_API_HEADERS.HEADER.Size);
            native._headers._len = 1;
            Marshal.StructureToPtr(header, native._headers._ptr, false);
            // The body has a length but no pointer, and comes back as three zero bytes.
            native._body._len = 3;

            var response = new G2REST_API_RESPONSE();
            response.from(native);

            Assert.Equal(G2REST_API_RESPONSE.STATUS_CODE.NOT_FOUND, response.code);
            Assert.Equal("nvr", response._headers["Server"]);
            Assert.Equal(new byte[3], response._body);

            response._status = "garbage";
            // The code is derived from _status on each read; text without a recognised status
            // gives UNKNOWN.
            Assert.Equal(G2REST_API_RESPONSE.STATUS_CODE.UNKNOWN, response.code);
            foreach (var ptr in new[] { native._status._ptr, header._key._ptr, header._value._ptr, native._headers._ptr })
                Marshal.FreeHGlobal(ptr);
        }
    }
}
