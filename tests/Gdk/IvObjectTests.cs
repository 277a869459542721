/*
 * Exercises the managed video-analytics object and metadata wrappers: colour mapping between RGB
 * values and named colours, copying, equality and hashing, and the round trip through native
 * structs. Each native conversion fills a to_buf that owns the unmanaged memory the struct points
 * into. The struct is therefore read back before free is called.
 */
using System.Collections.Generic;
using GDK;
using Xunit;

namespace MP4Manager.Tests.Gdk
{
    public class IvObjectTests
    {
        /// <summary>
        /// Each object gets two colours: an RGB value added directly and the named BLUE with
        /// probability 0.5.
        /// </summary>
        private static g2ivobject MakeObject(int id, ushort type)
        {
            var obj = new g2ivobject { id = id, type = type };
            obj.add_rgb_color(new G2COLOR.G2RGB_COLOR(250, 10, 5));
            obj.add_color(g2ivobject.BLUE, 0.5f);
            return obj;
        }

        [Fact]
        public void Colours_convert_to_the_nearest_named_colour_both_ways()
        {
            var obj = MakeObject(1, g2ivobject.HUMAN);
            // The RGB value (250,10,5) maps to RED, so colors holds the named form of both
            // entries.
            Assert.Equal(new ushort[] { g2ivobject.RED, g2ivobject.BLUE }, obj.colors);
            // add_color also stores an RGB entry, which maps back to BLUE.
            Assert.Equal(g2ivobject.BLUE, G2COLOR.to_enum_color(obj.rgb_colors[1]));
            // A nearly equal mid-level mix maps to GRAY.
            Assert.Equal(g2ivobject.GRAY, G2COLOR.to_enum_color(new G2COLOR.G2RGB_COLOR(100, 120, 130)));
        }

        [Fact]
        public void Object_goes_through_native_memory_and_back()
        {
            var obj = MakeObject(7, g2ivobject.VEHICLE);
            var native = new G2IVOBJECT();
            var buf = new g2ivobject.to_buf();

            obj.to(ref native, ref buf);
            var back = new g2ivobject(ref native);
            // Freed only after the copy is built, since the native struct's lists live in this
            // buffer.
            buf.free();

            Assert.Equal(7, back.id);
            Assert.Equal(obj.colors, back.colors);
            Assert.Equal(obj.rgb_colors, back.rgb_colors);
            // The colour added as RGB carries probability 1; the named one keeps its 0.5.
            Assert.Equal(new[] { 1f, 0.5f }, back.color_probabilities);
        }

        [Fact]
        public void Colours_with_equal_channels_hash_alike_whatever_their_base()
        {
            var tagged = new G2COLOR.G2RGB_COLOR(250, 10, 5);
            // Only the base type differs, and the set lookup must still find it.
            tagged._base._type = 3;
            Assert.Contains(new G2COLOR.G2RGB_COLOR(250, 10, 5), new HashSet<G2COLOR.G2RGB_COLOR> { tagged });
        }

        [Fact]
        public void Copy_keeps_the_status()
        {
            var left = MakeObject(4, g2ivobject.HUMAN);
            left.status = g2ivobject.LEFT;
            var copy = new g2ivobject(left);
            Assert.Equal(g2ivobject.LEFT, copy.status);
            // == compares content, since copy is a separate instance.
            Assert.True(copy == left);
        }

        [Fact]
        public void Reused_native_struct_and_object_carry_only_the_latest_lists()
        {
            var native = new G2IVOBJECT();
            var first = new g2ivobject.to_buf();
            MakeObject(1, g2ivobject.HUMAN).to(ref native, ref first);
            var reused = new g2ivobject(ref native);
            // reused was built from the first lists, and the same native struct is then refilled
            // with smaller objects.
            first.free();

            var second = new g2ivobject { id = 2 };
            second.add_color(g2ivobject.GREEN, 0.25f);
            var buf = new g2ivobject.to_buf();
            second.to(ref native, ref buf);
            var back = new g2ivobject(ref native);
            Assert.Equal(new ushort[] { g2ivobject.GREEN }, back.colors);
            Assert.Equal(new[] { 0.25f }, back.color_probabilities);
            buf.free();

            // A fresh buffer starts with a null colour array.
            Assert.Null(new g2ivobject.to_buf().colors);
            new g2ivobject { id = 3 }.to(ref native, ref buf);
            reused.from(ref native);
            // from replaces both lists with the latest object's empty ones instead of keeping the
            // old entries.
            Assert.Empty(reused.colors);
            Assert.Empty(reused.rgb_colors);
        }

        [Fact]
        public void Metadata_infos_with_equal_fields_hash_alike_and_an_empty_buffer_has_no_objects()
        {
            var info = new g2ivmetadata_info { channel = 2, frame_key = 9 };
            Assert.Contains(new g2ivmetadata_info { channel = 2, frame_key = 9 }, new HashSet<g2ivmetadata_info> { info });
            // A fresh metadata buffer starts with a null object list.
            Assert.Null(new g2ivmetadata_info.to_buf().objects);
        }

        [Fact]
        public void Metadata_goes_through_native_memory_and_counts_objects_by_type()
        {
            var info = new g2ivmetadata_info { channel = 2, frame_key = 9 };
            info.add_object(MakeObject(1, g2ivobject.HUMAN));
            info.add_object(MakeObject(2, g2ivobject.HUMAN));
            info.add_object(MakeObject(3, g2ivobject.PET));

            var native = new G2IVMETADATA_INFO();
            var buf = new g2ivmetadata_info.to_buf();
            info.to(ref native, ref buf);
            var back = new g2ivmetadata_info(ref native);
            buf.free();

            Assert.Equal(2, back.channel);
            Assert.Equal(3, back.objects.Count);
            // Index 2 is the PET object, whose first colour is the RGB entry mapped to RED.
            Assert.Equal(g2ivobject.RED, back.object_at(2).color(0));
            // object_counts groups by type: two HUMAN objects and one PET.
            Assert.Equal(2u, back.object_counts()[g2ivobject.HUMAN]);
            Assert.Equal(1u, back.object_counts()[g2ivobject.PET]);
        }
    }
}
