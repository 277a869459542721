/*
 * Holds one detected object (ids, type, direction, confidence, box, colors, status, events and
 * face info) and converts it to and from the native G2IVOBJECT struct. from reads the native
 * colour, event and probability arrays by pointer and length into managed collections. to does the
 * reverse: it pins new byte arrays, writes the elements into them, and hands their addresses to
 * the native struct, while the GCHandles are kept in a caller-owned to_buf. The pinned arrays stay
 * allocated until free is called on that to_buf. add_color and add_rgb_color keep the three colour
 * lists in step, so index i in each list describes the same colour.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using System.Linq;

namespace GDK
{
	/// <summary>
	/// The object's state lives in the protected fields at the end of the class. Each collection
	/// field starts as an empty list or set, so a freshly constructed object never holds null
	/// collections unless a property setter assigns one.
	/// </summary>
	public class g2ivobject : IEquatable<g2ivobject>
	{
		/// <summary>
		/// Compares every field except the reference itself. Events are compared as sets: equal
		/// count, and each left event found on the right. Two nulls are equal and a null never
		/// equals an object; the lists of both objects must be non-null.
		/// </summary>
		public static bool operator ==(g2ivobject lhs, g2ivobject rhs) 
		{ 
            if (lhs is null || rhs is null) return lhs is null && rhs is null;
            return lhs._id==rhs._id&&
                   lhs._tracking_id==rhs._tracking_id&&
                   lhs._type==rhs._type&&
                   lhs._direction==rhs._direction&&
                   lhs._confidence==rhs._confidence&&
                   lhs._bounding_box==rhs._bounding_box&&
                   lhs._bounding_box_color==rhs._bounding_box_color&&
                   Enumerable.SequenceEqual(lhs._rgb_colors, rhs._rgb_colors)&&
                   lhs._status==rhs._status&&
                   lhs._events.Count==rhs._events.Count&&
                   lhs._events.All(levt=>rhs._events.Any(revt=>revt.Equals(levt)))&&
                   Enumerable.SequenceEqual(lhs._colors,rhs._colors)&&
                   Enumerable.SequenceEqual(lhs._color_probabilities, rhs._color_probabilities)&&
                   lhs._face_info==rhs._face_info;
        }
		
		public static bool operator !=(g2ivobject lhs, g2ivobject rhs) { return !(lhs == rhs); }

		#region constants

		/// <summary>
		/// The starting value of _id and _tracking_id, so an object that was never filled reports
		/// this value for both.
		/// </summary>
		public const int INVALID_ID              = -1;

        public const int ANY_VALUE = 0xFFFF;

        public const UInt16 UNKNOWN_TYPE = 0;

        // common object
        public const UInt16 HUMAN = 1;
        public const UInt16 VEHICLE = 2;
        public const UInt16 BICYCLE = 3;
        public const UInt16 TRAIN = 4;
        public const UInt16 PET = 5;
        public const UInt16 SHIP = 6;

        /// <summary>
        /// One past SHIP, the last common type, so the common types run from 1 to 6.
        /// </summary>
        public const UInt16 MAX_TYPE = 7;
        public const UInt16 SUPPORTED_MAX_TYPE = 30; // external info

        // special objects
        public const UInt16 FACE = 256;
        // common info
        public const UInt16 ANY_TYPE = 0xFFFF;

        // color
        public const UInt16 BLACK = 0;
        public const UInt16 WHITE = 1;
        public const UInt16 GRAY = 2;
        public const UInt16 RED = 3;
        public const UInt16 YELLOW = 4;
        public const UInt16 GREEN = 5;
        public const UInt16 BLUE = 6;
        public const UInt16 MAGENTA = 7;
        public const UInt16 BROWN = 8;
        /// <summary>
        /// Upper bound used by add_color: any colour value at or above it is replaced by BLACK.
        /// </summary>
        public const UInt16 MAX_COLOR = 9;
        public const UInt16 SUPPORTED_MAX_COLOR = 20; // external info
        public const UInt16 ANY_COLOR = 0xFFFF;

        // status
		public const UInt16 UNKNOWN_STATUS = 0;
        public const UInt16 LEFT = 1;
        public const UInt16 REMOVED = 2;
        public const UInt16 MAX_STATUS = 3;

        public const UInt16 UNKNOWN_DIRECTION = 0;
        public const UInt16 NORTH = 1;
        public const UInt16 NORTH_EAST = 2;
        public const UInt16 EAST = 3;
        public const UInt16 SOUTH_EAST = 4;
        public const UInt16 SOUTH = 5;
        public const UInt16 SOUTH_WEST = 6;
		public const UInt16 WEST = 7;
		public const UInt16 NORTH_WEST = 8;
		public const UInt16 MAX_DIRECTION = 9;
		public const UInt16 SUPPORTED_MAX_DIRECTION = 9; 
        public const UInt16 ANY_DIRECTION = 0xFFFF;
        #endregion

        #region sub_structure
        /// <summary>
        /// A colour given three ways at once: an enum colour, its RGB value and a probability. The
        /// constructors derive whichever of the first two is missing through G2COLOR.
        /// </summary>
        public struct color_info_type : IEquatable<color_info_type>
        {
            /// <summary>
            /// Defaults to BLACK, the RGB value from G2COLOR.G2RGB_COLOR.create() and probability
            /// 1.0.
            /// </summary>
            public static color_info_type create(){ return new color_info_type(BLACK, G2COLOR.G2RGB_COLOR.create(), 1.0f); }

            private UInt16 _color;
            private GDK.G2COLOR.G2RGB_COLOR _rgb_color;
            private float _probability;

            public color_info_type(UInt16 color, G2COLOR.G2RGB_COLOR rgb, float probability=1.0f)
            {
                _color = color;
                _rgb_color = rgb;
                _probability = probability;
            }

            /// <summary>
            /// The RGB value is derived from the enum colour, so the two always describe the same
            /// colour when built this way.
            /// </summary>
            public color_info_type(UInt16 color, float probability=1.0f)
                : this(color, G2COLOR.to_rgb_color(color), probability)
            { 
            }

            /// <summary>
            /// The reverse direction: the enum colour is derived from the RGB value, and the
            /// probability is fixed at 1.0.
            /// </summary>
            public color_info_type(G2COLOR.G2RGB_COLOR rgb)
                : this(G2COLOR.to_enum_color(rgb), rgb, 1.0f) 
            { 
            }

			/// <summary>
			/// Equality is by value, and so is the hash code.
			/// </summary>
			public bool Equals(color_info_type other) { return this == other; }
		    public override bool Equals(Object obj) { return obj is color_info_type other && Equals(other); }
		    public override int GetHashCode() { return (_color, _rgb_color, _probability).GetHashCode(); }
			public static bool operator ==(color_info_type lhs, color_info_type rhs) { 
				// Probabilities are compared with exact float equality, so values computed by
				// different routes may not match.
				return (lhs._color==rhs._color)&&(lhs._rgb_color==rhs._rgb_color)&&(lhs._probability==rhs._probability); 
			}

			public static bool operator !=(color_info_type lhs, color_info_type rhs) { return !(lhs == rhs); }
		}

		/// <summary>
		/// Wraps the single mask_on flag, which uses the three FACE_INFO_* values: undefined,
		/// false, true. create and clear both set it to undefined.
		/// </summary>
		public struct face_info_type : IEquatable<face_info_type>
		{
            public static sbyte FACE_INFO_UNDEFINED = -1;
            public static sbyte FACE_INFO_FALSE = 0;
            public static sbyte FACE_INFO_TRUE = 1;

            public static face_info_type create(){ return new face_info_type(FACE_INFO_UNDEFINED); }

			private sbyte _mask_on;
            public sbyte mask_on
            {
                get { return _mask_on; }
                set { _mask_on = value; }
            }

			public face_info_type(sbyte mask_on) { _mask_on = mask_on; }
			public face_info_type(face_info_type rhs) : this(rhs.mask_on) { }

			/// <summary>
			/// Copies mask_on from the native face info. The to method below writes it back the
			/// same way.
			/// </summary>
			public void from(ref G2IVOBJECT.G2FACEINFO r)
			{
				_mask_on = r.mask_on;
			}
			
			public void to(ref G2IVOBJECT.G2FACEINFO l) 
            { 
                l.mask_on = _mask_on; 
            }

            public void clear()
            {
                _mask_on = FACE_INFO_UNDEFINED;
            }

            public bool Equals(face_info_type other) { return this == other; }
            public override bool Equals(Object obj) { return obj is face_info_type other && Equals(other); }
            public override int GetHashCode() { return base.GetHashCode(); }
            public static bool operator ==(face_info_type lhs, face_info_type rhs) { 
				return (lhs._mask_on == rhs._mask_on);
			}

			public static bool operator !=(face_info_type lhs, face_info_type rhs) { return !(lhs == rhs); }
			
			/// <summary>
			/// Together with the conversion below, this lets a face_info_type and a plain sbyte be
			/// assigned to each other directly.
			/// </summary>
			public static implicit operator sbyte(face_info_type obj) { return obj._mask_on; }

			public static implicit operator face_info_type(sbyte mask_on) { return new face_info_type(mask_on); }
		};
		#endregion

        #region constructor/destructor

        // default constructor
        public g2ivobject() { }

		/// <summary>
		/// A null source leaves every field at its default. The collection fields copy references,
		/// not contents, so both objects then share the same lists and set, and a change through
		/// one shows in the other.
		/// </summary>
		public g2ivobject(g2ivobject r)
		{
            if ((object)r != null)
            {
                _id = r._id;
                _tracking_id = r._tracking_id;
                _type = r._type;
                _direction = r._direction;
                _confidence = r._confidence;
                _bounding_box = r._bounding_box;
                _bounding_box_color = r._bounding_box_color;
                _rgb_colors = r._rgb_colors;
                _status = r._status;
                _events = r._events;
                _colors = r._colors;
                _color_probabilities = r._color_probabilities;
                _face_info = r._face_info;
            }
		}

		/// <summary>
		/// The field initializers run before this body, so from finds non-null collections and
		/// fills all of them.
		/// </summary>
		public g2ivobject(ref G2IVOBJECT r) { from(ref r); }
		#endregion

		/// <summary>
		/// Scalars are copied directly. Each collection is cleared and refilled from the native
		/// pointer and length. A collection that was set to null is skipped and stays null.
		/// </summary>
		public void from(ref G2IVOBJECT r)
		{
			_id					= r._id;
			_tracking_id		= r._tracking_id;
			_type				= r._type;
			_direction			= r._direction;
			_confidence			= r._confidence;
			_bounding_box		= r._bounding_box;
			_bounding_box_color = r._bounding_box_color;
			// Emptying the list first means stale colours never survive a refill.
			if (_rgb_colors != null)
            {
                // Emptied first, so an empty native array (zero pointer or length) leaves it empty.
                _rgb_colors.Clear();
                if (r._rgb_colors_ptr != IntPtr.Zero && r._rgb_colors_len > 0)
                {
					Int32 rgb_color_size = Marshal.SizeOf(typeof(G2COLOR.G2RGB_COLOR));
                    for (Int64 i = 0; i < r._rgb_colors_len; i++)
                    { 
						// Element i is read at the base pointer plus i times the element size.
						// With a 4-byte element, i = 2 reads at offset 8.
						G2COLOR.G2RGB_COLOR color = (G2COLOR.G2RGB_COLOR)Marshal.PtrToStructure(r._rgb_colors_ptr + (int)(i*rgb_color_size), typeof(G2COLOR.G2RGB_COLOR));
						_rgb_colors.Add(color); 
					}
				}
            }
			_status = r._status;
			if (_events!=null)
			{
				_events.Clear();
				if (r._events_ptr != IntPtr.Zero && r._events_len > 0)
				{
					Int32 event_size = Marshal.SizeOf(typeof(int));
                    for (Int64 i = 0; i < r._events_len; i++)
                    {
						// Events are 4-byte ints read one by one. Repeated values in the native
						// array collapse to one entry in the set.
						int event_val = Marshal.ReadInt32(r._events_ptr + (int)(i * event_size));
						_events.Add(event_val);
					}
				}
			}
			if (_colors!=null)
			{
				_colors.Clear();
				if (r._colors_ptr != IntPtr.Zero && r._colors_len > 0)
				{
					Int32 color_size = Marshal.SizeOf(typeof(UInt16));
                    for (Int64 i = 0; i < r._colors_len; i++)
                    {
						UInt16 color = (UInt16)Marshal.PtrToStructure(r._colors_ptr + (int)(i * color_size), typeof(UInt16));
						_colors.Add(color);
					}
				}
			}
			if (_color_probabilities!=null)
			{
				_color_probabilities.Clear();
				if (r._color_probabilities_ptr != IntPtr.Zero && r._color_probabilities_len > 0)
				{
					Int32 probability_size = Marshal.SizeOf(typeof(float));
                    for (Int64 i = 0; i < r._color_probabilities_len; i++)
                    {
						float probability = (float)Marshal.PtrToStructure(r._color_probabilities_ptr + (int)(i * probability_size), typeof(float));
						_color_probabilities.Add(probability);
					}
				}
			}
			// Face info is a struct field, so it is updated in place through its own from method.
			_face_info.from(ref r._face_info);
		}

		/// <summary>
		/// Holds, for each of the four arrays that to pins, the GCHandle converted to an IntPtr
		/// (not the data address) and the element count. The handle form is what free and the
		/// getters need to reach the pinned array.
		/// </summary>
		public struct to_buf
        {
			public IntPtr rgb_colors_ptr;
			public UInt32 rgb_colors_len;

			public IntPtr events_ptr;
			public UInt32 events_len;

			public IntPtr colors_ptr;
			public UInt32 colors_len;

			public IntPtr color_probabilities_ptr;
			public UInt32 color_probabilities_len;

			/// <summary>
			/// Only entries with a non-zero pointer and a positive length are released. Each
			/// released entry's pointer and length are reset to zero, so a second call finds
			/// nothing left to free.
			/// </summary>
			public void free()
            {
                if (rgb_colors_ptr != IntPtr.Zero && rgb_colors_len > 0)
                {
                    var handle = GCHandle.FromIntPtr(rgb_colors_ptr);
                    if (handle.IsAllocated)
                    {
                        handle.Free();
						rgb_colors_ptr = IntPtr.Zero;
						rgb_colors_len = 0;
					}
                }
                if (events_ptr != IntPtr.Zero && events_len > 0)
                {
                    var handle = GCHandle.FromIntPtr(events_ptr);
                    if (handle.IsAllocated)
                    {
                        handle.Free();
						events_ptr = IntPtr.Zero;
						events_len = 0;
					}
                }
                if (colors_ptr != IntPtr.Zero && colors_len > 0)
                {
                    var handle = GCHandle.FromIntPtr(colors_ptr);
                    if (handle.IsAllocated)
                    {
                        handle.Free();
						colors_ptr = IntPtr.Zero;
						colors_len = 0;
					}
                }
                if (color_probabilities_ptr != IntPtr.Zero && color_probabilities_len > 0)
                {
                    var handle = GCHandle.FromIntPtr(color_probabilities_ptr);
                    if (handle.IsAllocated)
                    {
                        handle.Free();
						color_probabilities_ptr = IntPtr.Zero;
						color_probabilities_len = 0;
					}
                }
            }

			public List<G2COLOR.G2RGB_COLOR> rgb_colors
            {
                get
                {
					List<G2COLOR.G2RGB_COLOR> result = null;
                    // Returns null when no handle is held or the count is zero. Otherwise it
                    // builds a new list by reading each element back from the pinned array's
                    // address.
                    if (rgb_colors_ptr == IntPtr.Zero) return result;
                    var handle = GCHandle.FromIntPtr(rgb_colors_ptr);
                    if (handle.IsAllocated)
                    {
                        IntPtr ptr = handle.AddrOfPinnedObject();
						uint count = rgb_colors_len;
						if (ptr != IntPtr.Zero && count > 0)
						{
							result = new List<G2COLOR.G2RGB_COLOR>();
							Int32 rgb_colors_size = Marshal.SizeOf(typeof(G2COLOR.G2RGB_COLOR));
							for (Int64 i = 0; i < count; i++)
							{ 
								G2COLOR.G2RGB_COLOR color = (G2COLOR.G2RGB_COLOR)Marshal.PtrToStructure(ptr+(int)(i*rgb_colors_size), typeof(G2COLOR.G2RGB_COLOR));
								result.Add(color);
							}
						}
                    }
					return result;
				}
            }
			public HashSet<int> events
            {
                get
                {
					HashSet<int> result = null;
                    // The result is a set, so duplicate values written by to would appear only
                    // once here.
                    if (events_ptr == IntPtr.Zero) return result;
                    var handle = GCHandle.FromIntPtr(events_ptr);
                    if (handle.IsAllocated)
                    {
                        IntPtr ptr = handle.AddrOfPinnedObject();
						uint count = events_len;
						if (ptr != IntPtr.Zero && count > 0)
						{
							result = new HashSet<int>();
							Int32 event_size = Marshal.SizeOf(typeof(int));
							for (Int64 i = 0; i < count; i++)
							{ 
								int event_ = Marshal.ReadInt32(ptr+(int)(i*event_size));
								result.Add(event_);
							}
						}
                    }
					return result;
				}
            }
			public List<UInt16> colors
            {
                get
                {
					List<UInt16> result = null;
                    if (colors_ptr == IntPtr.Zero) return result;
                    var handle = GCHandle.FromIntPtr(colors_ptr);
                    if (handle.IsAllocated)
                    {
                        IntPtr ptr = handle.AddrOfPinnedObject();
						uint count = colors_len;
						if (ptr != IntPtr.Zero && count > 0)
						{
							result = new List<UInt16>();
							Int32 color_size = Marshal.SizeOf(typeof(UInt16));
							for (Int64 i = 0; i < count; i++)
							{ 
								UInt16 color = (UInt16)Marshal.PtrToStructure(ptr+(int)(i*color_size), typeof(UInt16));
								result.Add(color);
							}
						}
                    }
					return result;
				}
            }
			public List<float> color_probabilities
            {
                get
                {
					List<float> result = null;
                    if (color_probabilities_ptr == IntPtr.Zero) return result;
                    var handle = GCHandle.FromIntPtr(color_probabilities_ptr);
                    if (handle.IsAllocated)
                    {
                        IntPtr ptr = handle.AddrOfPinnedObject();
						uint count = color_probabilities_len;
						if (ptr != IntPtr.Zero && count > 0)
						{
							result = new List<float>();
							Int32 probability_size = Marshal.SizeOf(typeof(float));
							for (Int64 i = 0; i < count; i++)
							{ 
								float probability = (float)Marshal.PtrToStructure(ptr+(int)(i*probability_size), typeof(float));
								result.Add(probability);
							}
						}
                    }
					return result;
				}
            }
		};

		/// <summary>
		/// Copies the scalar fields into l. For each non-empty collection, it then allocates a
		/// pinned array and points l at it. The handles end up in buf, and buf must be freed after
		/// the native side is done with l.
		/// </summary>
		public void to(ref G2IVOBJECT l, ref to_buf buf)
		{
			l._id					= _id;
			l._tracking_id			= _tracking_id;
			l._type					= _type;
			l._direction			= _direction;
			l._confidence			= _confidence;
			l._bounding_box			= _bounding_box;
			l._bounding_box_color	= _bounding_box_color;

            if (_rgb_colors != null && _rgb_colors.Count > 0)
			{
                // When buf already holds a handle for this list, nothing is allocated and l's
                // pointer and length are left as they were. To fill l with new data, free buf
                // first.
                if (buf.rgb_colors_ptr == IntPtr.Zero)
                {
					uint rgb_colors_len = (uint)_rgb_colors.Count;
					Int32 rgb_colors_size = Marshal.SizeOf(typeof(G2COLOR.G2RGB_COLOR));
					// The array is sized in bytes as count times element size. For example, three
					// colours of 4 bytes each give 12 bytes. Pinning keeps its address fixed while
					// native code reads it.
					GCHandle rgb_colors_handle = GCHandle.Alloc(new byte[rgb_colors_len * rgb_colors_size], GCHandleType.Pinned);
					if (rgb_colors_handle.IsAllocated)
                    {
						IntPtr rgb_colors_array = rgb_colors_handle.AddrOfPinnedObject();

						for (Int64 i = 0; i < rgb_colors_len; i++)
						{
							Marshal.StructureToPtr(_rgb_colors[(int)i], rgb_colors_array + (int)(i*rgb_colors_size), false);
						}
					     
						// l receives the data address for the native reader, and buf keeps the
						// handle so that free can release the same array later.
						l._rgb_colors_ptr = rgb_colors_array;
						l._rgb_colors_len = buf.rgb_colors_len = rgb_colors_len;

						buf.rgb_colors_ptr = GCHandle.ToIntPtr(rgb_colors_handle);
					}
                }
            }
			else
			{
				// An empty or null list gives the native struct a zero pointer and zero length,
				// and buf records the same.
				l._rgb_colors_ptr = buf.rgb_colors_ptr = IntPtr.Zero;
				l._rgb_colors_len = buf.rgb_colors_len = 0;
			}
			l._status				= _status;
            if (_events != null && _events.Count > 0)
            {
                if (buf.events_ptr == IntPtr.Zero)
                {
					uint event_len = (uint)_events.Count;
					Int32 event_size = Marshal.SizeOf(typeof(int));
					GCHandle event_handle = GCHandle.Alloc(new byte[event_len * event_size], GCHandleType.Pinned);
					if (event_handle.IsAllocated)
                    {
						IntPtr event_array = event_handle.AddrOfPinnedObject();
						// A HashSet has no index, so it is copied into a list first. The native
						// order is therefore the set's enumeration order, not the insertion order.
						List<int> events = new List<int>(_events);
						for (Int64 i = 0; i < event_len; i++)
                        {
							int val = events[(int)i];
							Marshal.WriteInt32(event_array+(int)(i*event_size), val);
						}
					     
						l._events_ptr = event_array;
						l._events_len = buf.events_len = event_len;
						buf.events_ptr = GCHandle.ToIntPtr(event_handle);
					}
                }
            }
            else
            {
				l._events_ptr = buf.events_ptr = IntPtr.Zero;
				l._events_len = buf.events_len = 0;
			}
            if (_colors != null && _colors.Count > 0)
            {
                if (buf.colors_ptr == IntPtr.Zero)
                {
					uint color_len = (uint)_colors.Count;
					Int32 color_size = Marshal.SizeOf(typeof(UInt16));
					// Each UInt16 colour takes 2 bytes. For example, four colours need an 8-byte
					// array.
					GCHandle color_handle = GCHandle.Alloc(new byte[color_len * color_size], GCHandleType.Pinned);
					if (color_handle.IsAllocated)
                    {
						IntPtr color_array = color_handle.AddrOfPinnedObject();

						for (Int64 i = 0; i < color_len; i++)
						{
							Marshal.StructureToPtr(_colors[(int)i], color_array + (int)(i*color_size), false);
						}
					     
						l._colors_ptr = color_array;
						l._colors_len = buf.colors_len = color_len;

						buf.colors_ptr = GCHandle.ToIntPtr(color_handle);
					}
                }
            }
			else
			{
				l._colors_ptr = buf.colors_ptr = IntPtr.Zero;
				l._colors_len = buf.colors_len = 0;
			}
            if (_color_probabilities != null && _color_probabilities.Count > 0)
            {
                if (buf.color_probabilities_ptr == IntPtr.Zero)
                {
					uint color_probabilities_len = (uint)_color_probabilities.Count;
					Int32 color_probabilities_size = Marshal.SizeOf(typeof(float));
					// Probabilities are 4-byte floats written in list order. This order matches
					// the colours array, so index i pairs a colour with its probability.
					GCHandle color_probabilities_handle = GCHandle.Alloc(new byte[color_probabilities_len * color_probabilities_size], GCHandleType.Pinned);
					if (color_probabilities_handle.IsAllocated)
                    {
						IntPtr color_probabilities_array = color_probabilities_handle.AddrOfPinnedObject();

						for (Int64 i = 0; i < color_probabilities_len; i++)
						{
							Marshal.StructureToPtr(_color_probabilities[(int)i], color_probabilities_array + (int)(i*color_probabilities_size), false);
						}
					     
						l._color_probabilities_ptr = color_probabilities_array;
						l._color_probabilities_len = buf.color_probabilities_len = color_probabilities_len;

						buf.color_probabilities_ptr = GCHandle.ToIntPtr(color_probabilities_handle);
					}
                }
            }
			else
			{
				l._color_probabilities_ptr = buf.color_probabilities_ptr = IntPtr.Zero;
				l._color_probabilities_len = buf.color_probabilities_len = 0;
			}
			// Face info is written last, through the struct's own to method, straight into l's
			// face info field.
			_face_info.to(ref l._face_info);
		}

		#region methods
		// event_*
		public bool has_event(int event_) { return _events.Contains(event_); }

        // rgb_color
        public void add_rgb_color(G2COLOR.G2RGB_COLOR color) 
		{ 
			// All three colour lists grow together so their indexes stay aligned. A colour given
			// as RGB gets its enum colour from G2COLOR and a probability of 1.
			_rgb_colors.Add(color);
			_colors.Add(G2COLOR.to_enum_color(color));
            _color_probabilities.Add(1f);
		}

        // color_*
        public UInt16 color(int i) { return _colors[i]; }

        /// <summary>
        /// An out-of-range colour is replaced by BLACK. For example, add_color(12, 0.5f) stores
        /// BLACK, BLACK's RGB value and 0.5, while BROWN (8) is kept as given because it is below
        /// MAX_COLOR (9).
        /// </summary>
        public void add_color(UInt16 color, float probability = 1.0f)
        {
            if (MAX_COLOR <= color) color = g2ivobject.BLACK;
            _rgb_colors.Add(G2COLOR.to_rgb_color(color));
            _colors.Add(color);
            _color_probabilities.Add(probability);
        }
        /// <summary>
        /// The null-conditional calls let this run even after a property setter has assigned null
        /// to a list.
        /// </summary>
        public void clear_color_infos()
        {
            _rgb_colors?.Clear();
            _colors?.Clear();
            _color_probabilities?.Clear();
        }

        // convenient copy
		public void copy_color_infos(g2ivobject r) 
		{ 
			// Unlike the copy constructor, this builds new lists, so later changes to r's colours
			// do not reach this object. A null r leaves the colours as they were.
			if ((object)r != null)
			{
				_rgb_colors = new List<G2COLOR.G2RGB_COLOR>(r._rgb_colors);
				_colors = new List<UInt16>(r._colors);
				_color_probabilities = new List<float>(r._color_probabilities);
			}
		}

		public bool Equals(g2ivobject other) { return this == other; }
		/// <summary>
		/// null and objects of other types are not equal. The hash code takes the ids and type,
		/// which equal objects share.
		/// </summary>
		public override bool Equals(Object obj) { return Equals(obj as g2ivobject); }
		public override int GetHashCode() { return (_id, _tracking_id, _type).GetHashCode(); }
		#endregion

		#region properties
		public int id
		{
			set{ _id = value; }
			get{ return _id; }
		}
		public int tracking_id
		{
			set{ _tracking_id = value; }
			get{ return _tracking_id; }
		}
		public UInt16 type
		{
			set{ _type = value; }
			get{ return _type; }
		}
		public Int16 direction
		{
			set{ _direction = value; }
			get{ return _direction; }
		}
		public float confidence
		{
			set{ _confidence = value; }
			get{ return _confidence; }
		}
		public G2SHAPE.G2RECTANGLEF32 bounding_box
		{
			set{ _bounding_box = value; }
			get{ return _bounding_box; }
		}
		public G2COLOR.G2RGB_COLOR bounding_box_color
		{
			set{ _bounding_box_color = value; }
			get{ return _bounding_box_color; }
		}
		/// <summary>
		/// The getter returns the live list, so adding to it bypasses add_rgb_color and can leave
		/// the three colour lists out of step.
		/// </summary>
		public List<G2COLOR.G2RGB_COLOR> rgb_colors
		{
			set{ _rgb_colors = value; }
			get{ return _rgb_colors; }
		}
		public UInt16 status
		{
			set{ _status = value; }
			get{ return _status; }
		}
		/// <summary>
		/// Assigning null here makes from skip the events and makes to write a zero-length array.
		/// </summary>
		public HashSet<int> events
		{
			set{ _events = value; }
			get{ return _events; }
		}
		public List<UInt16> colors
		{
			set{ _colors = value; }
			get{ return _colors; }
		}
		public List<float> color_probabilities
		{
			set{ _color_probabilities = value; }
			get{ return _color_probabilities; }
		}
        public face_info_type face_info
        {
            set { _face_info = value; }
            get { return _face_info; }
        }
#endregion

		#region members
        protected int _id = INVALID_ID;
        protected int _tracking_id = INVALID_ID;
        protected UInt16 _type = g2ivobject.UNKNOWN_TYPE;
        /// <summary>
        /// Direction is stored signed while the direction constants are UInt16, hence the cast.
        /// </summary>
        protected Int16 _direction = (Int16)g2ivobject.UNKNOWN_DIRECTION;
        protected float _confidence;
        /// <summary>
        /// The box and its colour start from their own defaults, and the colour is all zeros, so an
        /// unfilled object still has a valid box to compare and marshal.
        /// </summary>
        protected G2SHAPE.G2RECTANGLEF32 _bounding_box = G2SHAPE.G2RECTANGLEF32.create();
        protected G2COLOR.G2RGB_COLOR _bounding_box_color = new G2COLOR.G2RGB_COLOR(0, 0, 0, 0);
        protected List<G2COLOR.G2RGB_COLOR> _rgb_colors = new List<G2COLOR.G2RGB_COLOR>();
        protected UInt16 _status = g2ivobject.UNKNOWN_STATUS;
        protected HashSet<int> _events = new HashSet<int>();
        protected List<UInt16> _colors = new List<UInt16>();

        protected List<float> _color_probabilities = new List<float>();
        /// <summary>
        /// Starts with mask_on undefined, the same state that face_info_type.clear gives.
        /// </summary>
        protected face_info_type _face_info = face_info_type.create();
        #endregion
    };
}
