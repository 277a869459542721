/*
 * Converts a channel, a G2SPOT, a list of g2ivobject items and a frame key between a managed class
 * and the native G2IVMETADATA_INFO struct. from reads the native object array element by element
 * into g2ivobject instances. to does the reverse: it writes each object into a pinned managed
 * buffer and keeps that buffer's handle in a to_buf. The caller owns the to_buf, which must stay
 * alive while native code uses the pointer and must then be freed. Equality compares all four
 * fields, with the objects compared in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


namespace GDK
{
    public class g2ivmetadata_info : System.IEquatable<g2ivmetadata_info>
    {
        /// <summary>
        /// Initial values for _channel and _frame_key until a copy, from or a property setter
        /// replaces them.
        /// </summary>
        public const int INVALID_CHANNEL = -1;
        public const uint FRAME_KEY_UNDEFINED = uint.MaxValue;

        protected int _channel = INVALID_CHANNEL;
        protected G2SPOT _spot = G2SPOT.create();
        protected List<g2ivobject> _objects = new List<g2ivobject>();
        protected uint _frame_key = FRAME_KEY_UNDEFINED;

        //! constructor

        public g2ivmetadata_info()
        {
        }

        /// <summary>
        /// Copies through set, so the new instance shares r's object list: adding to one shows in
        /// the other.
        /// </summary>
        public g2ivmetadata_info(g2ivmetadata_info r)
        {
            set(r);
        }

        public g2ivmetadata_info(ref G2IVMETADATA_INFO r)
        {
            from(ref r);
        }

        //! called functions

        public void set(g2ivmetadata_info r)
        {
            // A null source leaves every field unchanged.
            if (r != null)
            {
                _channel = r._channel;
                _spot = r._spot;
                _objects = r._objects;
                _frame_key = r._frame_key;
            }
        }

        public void from(ref G2IVMETADATA_INFO r)
        {
            _channel = r._channel;
            _spot = r._spot;
            // from does not clear _objects, so native objects are appended after any already held;
            // if the list was set to null, the array is skipped but the other fields are still
            // copied.
            if (_objects != null)
            {
                IntPtr objects_ptr = r._objects_ptr;
                uint objects_len = r._objects_len;
                if (objects_ptr != IntPtr.Zero && objects_len > 0)
                {
                    // Elements sit back to back at the marshalled size, so with a size of 40,
                    // element 2 starts 80 bytes past objects_ptr.
                    int obj_size = Marshal.SizeOf(typeof(G2IVOBJECT));
                    for (int i = 0; i < objects_len; ++i)
                    {
                        G2IVOBJECT obj_tmp = (G2IVOBJECT)Marshal.PtrToStructure(objects_ptr + i * obj_size, typeof(G2IVOBJECT));
                        g2ivobject obj = new g2ivobject(ref obj_tmp);
                        _objects.Add(obj);
                    }
                }
            }
            _frame_key = r._frame_key;
        }

        /// <summary>
        /// Keeps the buffers that to creates alive after the call. objects_ptr is a GCHandle value
        /// rather than the data address, and objects_buf holds each object's own buffers.
        /// </summary>
        public struct to_buf
        {
            public IntPtr objects_ptr;
            public uint objects_len;
            public List<g2ivobject.to_buf> objects_buf;

            public List<g2ivobject> objects
            {
                get
                {
                    List<g2ivobject> ret = null;
                    // objects_ptr holds a GCHandle value, so the data address comes from
                    // AddrOfPinnedObject. Nothing pinned gives null.
                    if (objects_ptr == IntPtr.Zero) return ret;
                    GCHandle handle = GCHandle.FromIntPtr(objects_ptr);
                    if(handle.IsAllocated)
                    {
                        IntPtr ptr_data = handle.AddrOfPinnedObject();
                        uint len_data = objects_len;
                        if (ptr_data != IntPtr.Zero && len_data > 0)
                        {
                            ret = new List<g2ivobject>();
                            int obj_size = Marshal.SizeOf(typeof(G2IVOBJECT));
                            for(int i=0; i < len_data; ++i)
                            {
                                G2IVOBJECT obj_t = (G2IVOBJECT)Marshal.PtrToStructure(ptr_data + i * obj_size, typeof(G2IVOBJECT));
                                g2ivobject obj = new g2ivobject(ref obj_t);
                                ret.Add(obj);
                            }
                        }
                    }
                    return ret;
                }
            }

            /// <summary>
            /// Frees the nested object buffers first, then the pinned array, and zeroes the pointer
            /// and length so a second call does nothing.
            /// </summary>
            public void free()
            {
                if(objects_buf != null && objects_buf.Count > 0)
                {
                    foreach (g2ivobject.to_buf obj in objects_buf)
                        obj.free();
                    objects_buf.Clear();
                }

                if (objects_ptr != IntPtr.Zero && objects_len > 0)
                {
                    GCHandle handle = GCHandle.FromIntPtr(objects_ptr);
                    if (handle.IsAllocated)
                    {
                        handle.Free();
                        objects_ptr = IntPtr.Zero;
                        objects_len = 0;
                    }
                }
            }
        }

        /// <summary>
        /// l's object pointer refers into memory pinned by buf, so buf must not be freed while
        /// native code reads l. With no objects, l gets a zero pointer and length and buf is left
        /// as it was.
        /// </summary>
        public void to(ref G2IVMETADATA_INFO l, ref to_buf buf)
        {
            l._channel = _channel;
            l._spot = _spot;
            if (_objects != null && _objects.Count > 0)
            {
                // Releases whatever an earlier call left in buf before reusing it.
                buf.free();
                uint count = (uint)_objects.Count;
                int obj_size = Marshal.SizeOf(typeof(G2IVOBJECT));
                // Pins a byte array of count * obj_size so the GC cannot move it while native code
                // holds its address; for example, 3 objects of 40 bytes take 120 bytes.
                GCHandle handle = GCHandle.Alloc(new byte[count * obj_size], GCHandleType.Pinned);
                IntPtr ptr_obj = handle.AddrOfPinnedObject();
                if (ptr_obj != IntPtr.Zero)
                {
                    List<g2ivobject.to_buf> objects_buf = new List<g2ivobject.to_buf>();
                    for (int i=0; i < count; ++i)
                    {
                        g2ivobject obj = _objects[i];
                        G2IVOBJECT obj_t = new G2IVOBJECT();
                        g2ivobject.to_buf obj_buf = new g2ivobject.to_buf();
                        // Each object's to may allocate buffers of its own, so they are collected
                        // in objects_buf for free to release.
                        obj.to(ref obj_t, ref obj_buf);
                        objects_buf.Add(obj_buf);
                        // fDeleteOld is false because the target bytes are fresh and hold no
                        // earlier structure to release.
                        Marshal.StructureToPtr(obj_t, ptr_obj + i * obj_size, false);
                    }
                    l._objects_ptr = ptr_obj;
                    l._objects_len = buf.objects_len = count;
                    // Stores the handle rather than the data address because freeing needs the
                    // GCHandle; the objects getter recovers the address through
                    // AddrOfPinnedObject.
                    buf.objects_ptr = GCHandle.ToIntPtr(handle);
                    buf.objects_buf = objects_buf;
                }
            }
            else
            {
                l._objects_ptr = IntPtr.Zero;
                l._objects_len = 0;
            }
            l._frame_key = _frame_key;
        }

        //! get functions

        public g2ivobject object_at(int index)
        {
            // Returns null when the list is null; otherwise ElementAt throws for an index outside
            // 0 to Count - 1.
            return _objects?.ElementAt(index);
        }

        /// <summary>
        /// TryGetValue leaves count at 0 for a type not yet seen, so objects of types 3, 3 and 5
        /// give {3: 2, 5: 1}.
        /// </summary>
        public Dictionary<ushort, uint> object_counts()
        {
            Dictionary<ushort, uint> counts = new Dictionary<ushort, uint>();
            foreach (var obj in _objects)
            {
                uint count;
                counts.TryGetValue(obj.type, out count);
                counts[obj.type] = count + 1;
            }
            return counts;
        }

        //! adder & setter functions

        public void add_object(g2ivobject obj)
        {
            // This and the next two methods do nothing when the list has been set to null through
            // the objects property.
            _objects?.Add(obj);
        }

        public void add_objects(List<g2ivobject> objs)
        {
            _objects?.AddRange(objs);
        }

        public void clear_objects()
        {
            _objects?.Clear();
        }

        public bool Equals(g2ivmetadata_info other)
        {
            // Defers to the overloaded ==, which handles null and reference identity.
            return (this == other);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as g2ivmetadata_info);
        }

        public override int GetHashCode()
        {
            // Fields that operator == compares, so equal infos hash alike.
            return (_channel, _frame_key, _objects?.Count ?? 0).GetHashCode();
        }

        //! properties

        public int channel { get { return _channel; } set { _channel = value; } }
        public G2SPOT spot { get { return _spot; } set { _spot = value; } }
        public List<g2ivobject> objects { get { return _objects; } set { _objects = value; } }
        public uint frame_key { get { return _frame_key; } set { _frame_key = value; } }

        //! operator overload

        public static bool operator ==(g2ivmetadata_info lhs, g2ivmetadata_info rhs)
        {
            // The same reference, including both null, is equal. Otherwise both must be non-null
            // and match on channel, spot and frame key, with their objects equal in the same
            // order.
            return (
                (object)lhs == (object)rhs
                || ((object)lhs != null && (object)rhs != null
                    && lhs._channel == rhs._channel
                    && lhs._spot == rhs._spot
                    && Enumerable.SequenceEqual(lhs._objects, rhs._objects)
                    && lhs._frame_key == rhs._frame_key)
                );
        }

        public static bool operator !=(g2ivmetadata_info lhs, g2ivmetadata_info rhs)
        {
            return !(lhs == rhs);
        }
    }
}
