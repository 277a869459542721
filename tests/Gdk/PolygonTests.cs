using GDK;
using Xunit;

namespace MP4Manager.Tests.Gdk
{
    public class PolygonTests
    {
        [Fact]
        public void Centroid_of_a_rectangle_is_its_middle()
        {
            Assert.Equal(new G2SHAPE.G2POINT(3, 4), new G2SHAPE.G2RECTANGLE(1, 2, 5, 6).make_polygon().centroid);

            var f32 = new g2polygon_f32();
            f32.add_point(0, 0);
            f32.add_point(0, 3);
            f32.add_point(2, 3);
            f32.add_point(2, 0);
            Assert.Equal(1f, f32.centroid.x, 3);
            Assert.Equal(1.5f, f32.centroid.y, 3);
        }

        [Fact]
        public void Polygon_goes_through_native_memory_and_back()
        {
            var polygon = new G2SHAPE.G2RECTANGLE(1, 2, 4, 6).make_polygon();
            var native = G2SHAPE.G2POLYGON.create();
            var buf = g2polygon.to_buf.create();

            polygon.to(ref native, ref buf);
            Assert.Equal(G2SHAPE.TYPE.POLYGON, native._base._type);
            Assert.Equal(4u, native._len);
            Assert.True(polygon == new g2polygon(ref native));

            buf.free();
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
