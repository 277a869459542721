using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using GDK;

namespace gdk_examples
{
    /// <summary>
    /// Calls the GDK library's own helpers once each on values built here and prints one line per
    /// result: shape geometry, polygons, intelligent-video objects and colours, monitoring status,
    /// REST API and external-event marshalling. No recorder is needed.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // Shapes: a 3-4-5 line's length, the rectangle a line spans and that rectangle's corners.
            Console.WriteLine($"line (0,0)-(3,4) length: {new G2SHAPE.G2LINE(0, 0, 3, 4).length()}");
            var rectangle = new G2SHAPE.G2LINE(5, 9, 2, 1).make_rectangle();
            Console.WriteLine($"line (5,9)-(2,1) make_rectangle: left_top {Text(rectangle.left_top)}, bottom_right {Text(rectangle.bottom_right)}");
            var polygon = rectangle.make_polygon();
            Console.WriteLine($"rectangle.make_polygon: {string.Join(" ", polygon.points().Select(Text))}");

            // Polygon: centroid, then out to native memory and back.
            Console.WriteLine($"polygon centroid: {Text(polygon.centroid)}");
            var nativePolygon = G2SHAPE.G2POLYGON.create();
            var polygonBuf = g2polygon.to_buf.create();
            polygon.to(ref nativePolygon, ref polygonBuf);
            var polygonBack = new g2polygon(ref nativePolygon);
            Console.WriteLine($"polygon to/from native: {nativePolygon._len} points, type {nativePolygon._base._type}, equal {polygonBack == polygon}");
            polygonBuf.free();

            // Intelligent-video object: an RGB colour and a named colour, each converted to the other form.
            var obj = new g2ivobject { id = 1, type = g2ivobject.HUMAN };
            obj.add_rgb_color(new G2COLOR.G2RGB_COLOR(250, 10, 5));
            obj.add_color(g2ivobject.BLUE, 0.5f);
            Console.WriteLine($"ivobject colors: {string.Join(", ", obj.colors)} (RED={g2ivobject.RED}, BLUE={g2ivobject.BLUE})");
            Console.WriteLine($"ivobject rgb_colors: {string.Join(" ", obj.rgb_colors.Select(Text))}");
            Console.WriteLine($"to_enum_color(100,120,130): {G2COLOR.to_enum_color(new G2COLOR.G2RGB_COLOR(100, 120, 130))} (GRAY={g2ivobject.GRAY})");

            var info = new g2ivmetadata_info { channel = 0 };
            info.add_object(obj);
            info.add_object(new g2ivobject { id = 2, type = g2ivobject.HUMAN });
            info.add_object(new g2ivobject { id = 3, type = g2ivobject.VEHICLE });
            Console.WriteLine($"ivmetadata object_counts (type:count): {string.Join(", ", info.object_counts().Select(kv => $"{kv.Key}:{kv.Value}"))}");

            // Monitoring status: a zeroed native block read into the struct fills every array.
            var statusPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(G2MONITORING_DEVICE_STATUS)));
            var zeros = new byte[Marshal.SizeOf(typeof(G2MONITORING_DEVICE_STATUS))];
            Marshal.Copy(zeros, 0, statusPtr, zeros.Length);
            var nativeStatus = (G2MONITORING_DEVICE_STATUS)Marshal.PtrToStructure(statusPtr, typeof(G2MONITORING_DEVICE_STATUS));
            Marshal.FreeHGlobal(statusPtr);
            nativeStatus._authority = 0x5;
            nativeStatus._record._mode = 0x31;
            nativeStatus._motion[0] = 1;
            nativeStatus._motion[2] = g2monitoring_device_status.NOT_VALUE;
            var status = new g2monitoring_device_status(ref nativeStatus);
            Console.WriteLine($"monitoring is_authority 0x4: {status.is_authority(G2RAS_AUTHORITY.TYPE.AUTHORITY_SETUP_EXPORT)}, 0x2: {status.is_authority(G2RAS_AUTHORITY.TYPE.AUTHORITY_CLIP_COPY)}");
            Console.WriteLine($"monitoring is_panic_recording (mode 0x31): {status.is_panic_recording()}");
            Console.WriteLine($"monitoring length_of_status(motion): {g2monitoring_device_status.length_of_status(status._motion.ToArray())}");

            // REST API: a request out to native strings and released, a response read with its code.
            var request = new G2REST_API_REQUEST
            {
                _uri = "/api/status",
                _headers = new Dictionary<string, string> { { "Accept", "text/plain" } },
                _body = Encoding.UTF8.GetBytes("ping"),
            };
            request.set_method(G2REST_API_REQUEST.METHOD.POST);
            var nativeRequest = request.to();
            Console.WriteLine($"rest request to(): {nativeRequest._method.str} {nativeRequest._uri.str}, {nativeRequest._headers._len} header(s), {nativeRequest._body._len} body bytes");
            G2REST_API_REQUEST.release(ref nativeRequest);

            var nativeResponse = new G2REST_API_RESPONSE_V1();
            nativeResponse._status._ptr = Marshal.StringToHGlobalUni("HTTP/1.1 404 Not Found");
            nativeResponse._status._len = 22;
            var response = new G2REST_API_RESPONSE();
            response.from(nativeResponse);
            Marshal.FreeHGlobal(nativeResponse._status._ptr);
            Console.WriteLine($"rest response from(): \"{response._status}\" code {response.code} ({(int)response.code})");

            // External event: managed fire parameters out to native strings and released.
            var fire = new G2ExternalEventFireParam { _label = "door" };
            fire._source._source = "gate-1";
            fire._externalElement._additionalData = "{\"open\":true}";
            var param = fire.toParam(out GCHandle handle);
            Console.WriteLine($"external event toParam: label {Marshal.PtrToStringBSTR(param._label)}, source {Marshal.PtrToStringBSTR(param._source._source)}, handle allocated {handle.IsAllocated}");
            G2ExternalEventFireParam.releaseParam(ref param, ref handle);
            Console.WriteLine($"external event releaseParam: handle allocated {handle.IsAllocated}");
        }

        private static string Text(G2SHAPE.G2POINT point)
        {
            return $"({point.x},{point.y})";
        }

        private static string Text(G2COLOR.G2RGB_COLOR color)
        {
            return $"rgb({color._red},{color._green},{color._blue})";
        }
    }
}
