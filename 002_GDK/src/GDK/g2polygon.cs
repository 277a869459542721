/*
 * Keeps a polygon as an ordered list of integer points and converts it to and from the native
 * G2SHAPE.G2POLYGON, a pointer and count over packed G2POINT structures. from reads the native
 * array into the list. to writes the list into a pinned managed buffer and records the GCHandle in
 * a to_buf, which the caller must keep and free once native code is done with the pointer. The
 * class also computes the area centroid and compares polygons point by point, in order.
 */
using System;
using System.Collections.Generic;

namespace GDK
{
    public class g2polygon : IEquatable<g2polygon>
    {
        /// <summary>
        /// Order matters: the centroid, equality and hash all walk the points in sequence, with the
        /// last point joined back to the first.
        /// </summary>
        List<G2SHAPE.G2POINT> _points = new List<G2SHAPE.G2POINT>();

        public g2polygon() { }

        public g2polygon(ref G2SHAPE.G2POLYGON r)
        {
            from(ref r);
        }

        /// <summary>
        /// Replaces the current points with _len structures read from _ptr, each at the start plus
        /// i times the point size; a zero pointer or count leaves the list empty. If set_points
        /// stored null, nothing is read.
        /// </summary>
        public void from(ref G2SHAPE.G2POLYGON r)
        {
            var begin_pos = r._ptr;
            var count = r._len;

            if (_points != null)
            {
                _points.Clear();

                if (begin_pos != IntPtr.Zero && count > 0)
                {
                    var structure_size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(G2SHAPE.G2POINT));

                    for (var i = 0; i < count; ++i)
                    {
                        G2SHAPE.G2POINT point = (G2SHAPE.G2POINT)System.Runtime.InteropServices.Marshal.PtrToStructure(begin_pos + (i * structure_size), typeof(G2SHAPE.G2POINT));

                        _points.Add(point);
                    }
                }
            }
        }

        /// <summary>
        /// l._ptr stays valid only while buf holds the pin, until buf.free. buf is passed by ref so
        /// the handle lands in the caller's variable. With no points, _ptr is zero and nothing is
        /// pinned.
        /// </summary>
        public void to(ref G2SHAPE.G2POLYGON l, ref to_buf buf)
        {
            // Releases the pin of an earlier call with the same buf before it is filled again.
            buf.free();
            l._base = new G2SHAPE.BASE((sbyte)G2SHAPE.TYPE.POLYGON);
            l._len = buf.points_len = (uint)(_points == null ? 0 : _points.Count);

            if (l._len > 0)
            {
                var num_items = l._len;
                var structure_size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(G2SHAPE.G2POINT));
                byte[] memory = new byte[num_items * structure_size];
                // Pinning stops the garbage collector from moving the array while native code
                // holds its address.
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

        public List<G2SHAPE.G2POINT> points() { return _points; }

        /// <summary>
        /// Stores the caller's list itself, so later changes to that list show in this polygon.
        /// </summary>
        public void set_points(List<G2SHAPE.G2POINT> points)
        {
            _points = points;
        }

        public void add_point(G2SHAPE.G2POINT point)
        {
            _points.Add(point);
        }

        public void add_point(Int32 x, Int32 y)
        {
            _points.Add(new G2SHAPE.G2POINT(x, y));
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
        /// Area centroid from the shoelace terms: each cross product x_i*y_(i+1) - x_(i+1)*y_i adds
        /// to twice the area and weights the edge sums, and the totals are divided by six times the
        /// area. For (0,0),(4,0),(0,4) only the middle edge gives 16, so both sums are 64, six
        /// times the area is 48, and 64/48 becomes (1,1). Clockwise order flips every sign and
        /// gives the same point.
        /// </summary>
        public G2SHAPE.G2POINT centroid_point()
        {
            int num_of_points = _points.Count;
            float sum_x = 0.0f, sum_y = 0.0f;
            float area = 0.0f, double_area = 0.0f, xy_temp = 0.0f;
                
            #region compute area by using shoelace-method
            for (int i = 0; i < num_of_points; ++i)
            {
                int next_vertex_index = ((i + 1) % num_of_points);

                G2SHAPE.G2POINT vertex = _points[i];
                G2SHAPE.G2POINT next_vertex = _points[next_vertex_index];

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

            // The cast truncates toward zero, so 1.33 becomes 1 and -1.33 becomes -1.
            return new G2SHAPE.G2POINT((int)sum_x, (int)sum_y);
        }

        public bool Equals(g2polygon other)
        {
            return this == other;
        }

        public override bool Equals(Object obj)
        {
            return Equals(obj as g2polygon);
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

        public G2SHAPE.G2POINT centroid { get { return this.centroid_point(); } }

        /// <summary>
        /// Points must match in count and in order, so the same points starting at another vertex
        /// compare unequal.
        /// </summary>
        public static bool operator ==(g2polygon lhs, g2polygon rhs)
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

        public static bool operator !=(g2polygon lhs, g2polygon rhs)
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
            /// An empty buffer with no handle, ready to pass to to; free does nothing on it.
            /// </summary>
            public static to_buf create()
            {
                return new to_buf(IntPtr.Zero, 0);
            }

            /// <summary>
            /// Frees the handle and clears the fields only when both a pointer and a count are set,
            /// so a second call, or a call on an empty buffer, does nothing.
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
