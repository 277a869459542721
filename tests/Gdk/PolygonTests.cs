/*
 * Checks integer and float polygons: centroids, including shapes with no area, equality and
 * hashing, and the round trip through native polygon structs whose points live in a to_buf until
 * free.
 */
using System.Collections.Generic;
using GDK;
using Xunit;

namespace MP4Manager.Tests.Gdk
{
    public class PolygonTests
    {
        [Fact]
        public void Centroid_of_a_rectangle_is_its_middle()
        {
            // The rectangle from (1,2) to (5,6) has its centroid halfway, at (3,4).
            Assert.Equal(new G2SHAPE.G2POINT(3, 4), new G2SHAPE.G2RECTANGLE(1, 2, 5, 6).make_polygon().centroid);

            var f32 = new g2polygon_f32();
            f32.add_point(0, 0);
            f32.add_point(0, 3);
            f32.add_point(2, 3);
            f32.add_point(2, 0);
            // The 2 by 3 rectangle gives (1, 1.5), compared to three decimal places.
            Assert.Equal(1f, f32.centroid.x, 3);
            Assert.Equal(1.5f, f32.centroid.y, 3);
        }

        [Fact]
        public void Centroid_of_a_polygon_with_no_area_is_the_mean_of_its_points()
        {
            var line = new g2polygon();
            line.add_point(0, 2);
            line.add_point(4, 2);
            line.add_point(8, 2);
            // Collinear points enclose no area, so the centroid falls back to their mean: x =
            // (0+4+8)/3 = 4, y = 2.
            Assert.Equal(new G2SHAPE.G2POINT(4, 2), line.centroid);
            // With no points, both kinds return the origin.
            Assert.Equal(new G2SHAPE.G2POINT(0, 0), new g2polygon().centroid);
            Assert.Equal(0f, new g2polygon_f32().centroid.x);
        }

        [Fact]
        public void Polygons_are_unequal_to_null_and_other_types_and_equal_ones_hash_alike()
        {
            var polygon = new G2SHAPE.G2RECTANGLE(1, 2, 4, 6).make_polygon();
            // Comparing with null gives false instead of throwing.
            Assert.False(polygon == null);
            Assert.False(polygon.Equals(null));
            var f32 = new G2SHAPE.G2RECTANGLEF32(0.5f, 1f, 2.5f, 3f).make_polygon();
            Assert.True(f32 != null);
            // A string is not equal to a polygon.
            Assert.False(f32.Equals("polygon"));

            Assert.Contains(new G2SHAPE.G2RECTANGLE(1, 2, 4, 6).make_polygon(), new HashSet<g2polygon> { polygon });
            Assert.Contains(new G2SHAPE.G2RECTANGLEF32(0.5f, 1f, 2.5f, 3f).make_polygon(), new HashSet<g2polygon_f32> { f32 });
        }

        [Fact]
        public void Polygon_goes_through_native_memory_and_back()
        {
            var polygon = new G2SHAPE.G2RECTANGLE(1, 2, 4, 6).make_polygon();
            var native = G2SHAPE.G2POLYGON.create();
            var buf = g2polygon.to_buf.create();

            polygon.to(ref native, ref buf);
            Assert.Equal(G2SHAPE.TYPE.POLYGON, native._base._type);
            // The rectangle's four corners become four native points.
            Assert.Equal(4u, native._len);
            // Rebuilt from the struct before free releases the buffer it points into.
            Assert.True(polygon == new g2polygon(ref native));

            buf.free();
            // free resets the buffer's point count to zero.
            Assert.Equal(0u, buf.points_len);
        }

        [Fact]
        public void Float_polygon_goes_through_native_memory_and_back()
        {
            var polygon = new G2SHAPE.G2RECTANGLEF32(0.5f, 1f, 2.5f, 3f).make_polygon();
            var native = G2SHAPE.G2POLYGONF32.create();
            var buf = g2polygon_f32.to_buf.create();

            polygon.to(ref native, ref buf);
            Assert.Equal(G2SHAPE.TYPE.POLYGONF32, native._base._type);
            Assert.True(polygon == new g2polygon_f32(ref native));

            buf.free();
            Assert.Equal(0u, buf.points_len);
        }
    }
}
