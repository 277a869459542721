/*
 * Float version of the integer polygon: an ordered list of G2POINTF32 converted to and from the
 * native G2SHAPE.G2POLYGONF32 pointer-and-count structure. from copies the native points into the
 * list. to pins a managed byte buffer, writes each point into it, and leaves the GCHandle in the
 * caller's to_buf, which keeps the native pointer valid until free. The centroid keeps its
 * fractional part, and equality and hashing follow the point order.
 */
using System;
using System.Collections.Generic;

namespace GDK
{
    public class g2polygon_f32 : IEquatable<g2polygon_f32>
    {
        /// <summary>
        /// The sequence is significant: the centroid closes the last point back to the first, and
        /// equality and hashing compare entries position by position.
        /// </summary>
        List<G2SHAPE.G2POINTF32> _points = new List<G2SHAPE.G2POINTF32>();

        public g2polygon_f32() { }

        public g2polygon_f32(ref G2SHAPE.G2POLYGONF32 r)
        {
            from(ref r);
        }

        /// <summary>
        /// Clears the list and reads _len points from _ptr at steps of the point structure size; a
        /// zero pointer or count yields an empty polygon. If the list was set to null, nothing is
        /// read.
        /// </summary>
        public void from(ref G2SHAPE.G2POLYGONF32 r)
        {
            var begin_pos = r._ptr;
            var count = r._len;

            if (_points != null)
            {
                _points.Clear();

                if (begin_pos != IntPtr.Zero && count > 0)
                {
                    var structure_size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(G2SHAPE.G2POINTF32));

                    for (var i = 0; i < count; ++i)
                    {
                        G2SHAPE.G2POINTF32 point = (G2SHAPE.G2POINTF32)System.Runtime.InteropServices.Marshal.PtrToStructure(begin_pos + (i * structure_size), typeof(G2SHAPE.G2POINTF32));

                        _points.Add(point);
                    }
                }
            }
        }

        /// <summary>
        /// buf is passed by ref so the pinned handle and pointer land in the caller's variable. The
        /// native polygon points into that buffer and stays usable only until buf.free. An empty
        /// list writes a zero pointer and pins nothing.
        /// </summary>
        public void to(ref G2SHAPE.G2POLYGONF32 l, ref to_buf buf)
        {
            // Releases the pin of an earlier call with the same buf before it is filled again.
            buf.free();
            l._base = new G2SHAPE.BASE((sbyte)G2SHAPE.TYPE.POLYGONF32);
            l._len = buf.points_len = (uint)(_points == null ? 0 : _points.Count);

            if (l._len > 0)
            {
                var num_items = l._len;
                var structure_size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(G2SHAPE.G2POINTF32));
                byte[] memory = new byte[num_items * structure_size];
                // The pinned handle keeps the array fixed, so the address given to native code
                // does not move during garbage collection.
                System.Runtime.InteropServices.GCHandle handle = System.Runtime.InteropServices.GCHandle.Alloc(memory, System.Runtime.InteropServices.GCHandleType.Pinned);

                if (handle.IsAllocated)
                {
                    IntPtr startPtr = handle.AddrOfPinnedObject();

                    for (int i = 0; i < num_items; ++i)
                    {
                        var ptr = startPtr + (i * structure_size);
                        System.Runtime.InteropServices.Marshal.StructureToPtr(_points[i], ptr, false);
                    }

                    buf.handle = handle;
                    l._ptr = buf.points_ptr = startPtr;
                }
            }
            else
                l._ptr = IntPtr.Zero;
        }

        public List<G2SHAPE.G2POINTF32> points() { return _points; }

        /// <summary>
        /// Keeps a reference to the caller's list rather than copying it, so both share later
        /// edits.
        /// </summary>
        public void set_points(List<G2SHAPE.G2POINTF32> points)
        {
            _points = points;
        }

        public void add_point(G2SHAPE.G2POINTF32 point)
        {
            _points.Add(point);
        }

        public void add_point(float x, float y)
        {
            _points.Add(new G2SHAPE.G2POINTF32(x, y));
        }

        public void clear_points()
        {
            _points.Clear();
        }
        public void remove_last_point()
        {
            var count = _points.Count;
            if (count > 0)
            {
                _points.RemoveAt(count - 1);
            }
        }

        /// <summary>
        /// Centroid of the enclosed area by the shoelace formula: the cross product of each vertex
        /// with the next adds to twice the area and weights the summed coordinates, and both sums
        /// are divided by six times the area. For the square (0,0),(2,0),(2,2),(0,2) the cross
        /// products are 0, 4, 4, 0, the sums reach 24 and 24, six times the area is 24, and the
        /// result is (1,1). Reversed winding negates every term and gives the same result.
        /// </summary>
        public G2SHAPE.G2POINTF32 centroid_point()
        {
            int num_of_points = _points.Count;
            float sum_x = 0.0f, sum_y = 0.0f;
            float area = 0.0f, double_area = 0.0f, xy_temp = 0.0f;

#region compute area by using shoelace-method

            for (int i=0; i < num_of_points; ++i)
            {
                int next_vertex_index = ((i + 1) % num_of_points);

                G2SHAPE.G2POINTF32 vertex = _points[i];
                G2SHAPE.G2POINTF32 next_vertex = _points[next_vertex_index];

                xy_temp = vertex.x * next_vertex.y - next_vertex.x * vertex.y;

                double_area += xy_temp;
                sum_x += ((vertex.x + next_vertex.x) * xy_temp);
                sum_y += ((vertex.y + next_vertex.y) * xy_temp);
            }
#endregion
            area = double_area / 2;
            area *= 6;

            if (area == 0)
            {
                // No area (no points, or all on one line): the mean of the points instead.
                sum_x = sum_y = 0.0f;
                foreach (var point in _points) { sum_x += point.x; sum_y += point.y; }
                area = Math.Max(num_of_points, 1);
            }

            {
                var d = 1.0f / area;
                sum_x *= d;
                sum_y *= d;
            }

            // Unlike the integer version, the coordinates keep their fractional part.
            return new G2SHAPE.G2POINTF32(sum_x, sum_y);
        }

        public bool Equals(g2polygon_f32 other)
        {
            return this == other;
        }

        /// <summary>
        /// A non-polygon object becomes null through the as cast, and this is never null, so the
        /// result is false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            return Equals(obj as g2polygon_f32);
        }

        /// <summary>
        /// Built from the points in order, so polygons that compare equal hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = _points.Count;
            foreach (var point in _points)
                hash = hash * 31 + (point.x, point.y).GetHashCode();
            return hash;
        }

        public G2SHAPE.G2POINTF32 centroid { get { return this.centroid_point(); } }

        /// <summary>
        /// Count and every point must match position by position; a rotated copy of the same
        /// outline compares unequal.
        /// </summary>
        public static bool operator ==(g2polygon_f32 lhs, g2polygon_f32 rhs)
        {
            // Two nulls are equal, and a null never equals a polygon.
            if (lhs is null || rhs is null) return lhs is null && rhs is null;
            bool re = (lhs._points.Count == rhs._points.Count);
            if (re)
            {
                for (int i = 0; i < lhs._points.Count; ++i)
                {
                    if (lhs._points[i] != rhs._points[i])
                    {
                        re = false;
                        break;
                    }
                }
            }

            return re;
        }

        public static bool operator !=(g2polygon_f32 lhs, g2polygon_f32 rhs)
        {
            return !(lhs == rhs);
        }

        public struct to_buf
        {
            public nint points_ptr;
            public uint points_len;
            internal System.Runtime.InteropServices.GCHandle handle;

            public to_buf(nint ptr, uint len)
            {
                points_ptr = ptr;
                points_len = len;
                handle = default(System.Runtime.InteropServices.GCHandle);
            }

            /// <summary>
            /// Starts with a zero pointer and no handle, so free is a no-op until to fills it.
            /// </summary>
            public static to_buf create()
            {
                return new to_buf(IntPtr.Zero, 0);
            }

            /// <summary>
            /// Releases the pin only when both a pointer and a length are recorded, then clears
            /// them, so repeated calls release the handle at most once.
            /// </summary>
            public void free()
            {
                if (points_ptr != IntPtr.Zero && points_len > 0)
                {
                    if (handle.IsAllocated)
                        handle.Free();
                    points_ptr = IntPtr.Zero;
                    points_len = 0;
                }
            }
        }
    };

}
