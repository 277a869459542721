/*
 * Defines an RGBA colour value and converts between it and a 16-bit enum colour code through two
 * native g2foundation calls. G2RGB_COLOR keeps four channel bytes plus a _base field.
 * Construction, copying, equality and hashing all work on the four channels only and leave _base
 * out. to_enum_color and to_rgb_color each pass a G2RGB_COLOR by ref, and the native call reads or
 * fills it.
 */
using System;
using GDK;

namespace GDK
{
    public partial struct G2COLOR
    {
        public struct G2RGB_COLOR : IEquatable<G2RGB_COLOR>
        {
            /// <summary>
            /// Only the default constructor sets _base; the copy constructor, from, to and equality
            /// do not touch it.
            /// </summary>
            public BASE _base;
            public byte _red;
            public byte _green;
            public byte _blue;
            public byte _alpha;

            /// <summary>
            /// The : this() call zeroes every field first, so _base starts at its default. Alpha
            /// defaults to opaque 255.
            /// </summary>
            public G2RGB_COLOR(byte red, byte green, byte blue, byte alpha = 255) : this()
            {
                this._red = red;
                this._green = green;
                this._blue = blue;
                this._alpha = alpha;
            }

            /// <summary>
            /// Copies the four channels only, so _base stays at its default rather than taking r's
            /// value.
            /// </summary>
            public G2RGB_COLOR(ref G2RGB_COLOR r) : this()
            {
                _red = r._red;
                _green = r._green;
                _blue = r._blue;
                _alpha = r._alpha;
            }

            /// <summary>
            /// Opaque black: (0, 0, 0, 255).
            /// </summary>
            static public G2RGB_COLOR create()
            {
                return new G2RGB_COLOR(0, 0, 0, 255);
            }

            /// <summary>
            /// Overwrites this colour's channels with r's, leaving this _base unchanged.
            /// </summary>
            public void from(ref G2RGB_COLOR r)
            {
                _red = r._red;
                _green = r._green;
                _blue = r._blue;
                _alpha = r._alpha;
            }

            /// <summary>
            /// Writes this colour's channels into l, leaving l's _base unchanged.
            /// </summary>
            public void to(ref G2RGB_COLOR l)
            {
                l._red = _red;
                l._green = _green;
                l._blue = _blue;
                l._alpha = _alpha;
            }

            public bool Equals(G2RGB_COLOR other)
            {
                return this == other;
            }

            public override bool Equals(object obj)
            {
                // null and objects of other types are not equal.
                return obj is G2RGB_COLOR other && Equals(other);
            }

            public override int GetHashCode()
            {
                // The four channel bytes, as operator == compares them; _base takes no part.
                return (_red, _green, _blue, _alpha).GetHashCode();
            }

            public byte red
            {
                get
                {
                    return _red;
                }
                set
                {
                    _red = value;
                }
            }

            public byte green
            {
                get
                {
                    return _green;
                }
                set
                {
                    _green = value;
                }
            }

            public byte blue
            {
                get
                {
                    return _blue;
                }
                set
                {
                    _blue = value;
                }
            }

            public byte alpha
            {
                get
                {
                    return _alpha;
                }
                set
                {
                    _alpha = value;
                }
            }

            /// <summary>
            /// Two colours that differ only in _base compare equal. This matches GetHashCode, which
            /// hashes the same four bytes.
            /// </summary>
            static public bool operator ==(G2RGB_COLOR lhs, G2RGB_COLOR rhs)
            {
                return lhs.red == rhs.red &&
                       lhs.green == rhs.green &&
                       lhs.blue == rhs.blue &&
                       lhs.alpha == rhs.alpha;
            }

            static public bool operator !=(G2RGB_COLOR lhs, G2RGB_COLOR rhs)
            {
                return !(lhs == rhs);
            }
        }

        /// <summary>
        /// color is a by-value copy, so the native call's ref cannot change the caller's variable.
        /// </summary>
        static public UInt16 to_enum_color(G2RGB_COLOR color)
        {
            return g2foundation.g2_ivobject_rgb_color_to_enum_color(ref color);
        }

        static public G2RGB_COLOR to_rgb_color(UInt16 color)
        {
            // The value starts all zero, alpha included; the native call fills it from the code.
            G2RGB_COLOR rgb_color = new G2RGB_COLOR();
            g2foundation.g2_ivobject_enum_color_to_rgb_color(ref rgb_color, color);
            return rgb_color;
        }
    };
}
