/*
 * Checks the basic shape helpers: point offsets, rounded line lengths, rectangles made from lines,
 * rectangle hashing, and the polygon a rectangle produces.
 */
using System.Collections.Generic;
using GDK;
using Xunit;

namespace MP4Manager.Tests.Gdk
{
    public class ShapeTests
    {
        [Fact]
        public void Point_offset_moves_both_coordinates()
        {
            var point = new G2SHAPE.G2POINT(1, 2);
            point.offset_by(new G2SHAPE.G2POINT(3, -5));
            // (1+3, 2-5) = (4,-3).
            Assert.Equal(new G2SHAPE.G2POINT(4, -3), point);
        }

        [Fact]
        public void Line_length_rounds_the_distance()
        {
            Assert.Equal(5, new G2SHAPE.G2LINE(0, 0, 3, 4).length());
            // The diagonal of a unit square is about 1.414 and rounds to 1; the 3-4 line gives
            // exactly 5.
            Assert.Equal(1, new G2SHAPE.G2LINE(0, 0, 1, 1).length());
        }

        [Fact]
        public void Line_makes_an_ordered_rectangle_only_when_it_spans_both_axes()
        {
            var rectangle = new G2SHAPE.G2LINE(5, 9, 2, 1).make_rectangle();
            // Corners are ordered whichever end the line starts from: (5,9) to (2,1) becomes (2,1)
            // to (5,9).
            Assert.Equal(new G2SHAPE.G2POINT(2, 1), rectangle.left_top);
            Assert.Equal(new G2SHAPE.G2POINT(5, 9), rectangle.bottom_right);
            Assert.Equal(G2SHAPE.TYPE.RECTANGLE, rectangle._base._type);

            var flat = new G2SHAPE.G2LINE(0, 3, 7, 3).make_rectangle();
            // A line with equal y values spans no height, so no rectangle is filled in and the
            // corner stays at zero.
            Assert.Equal(0, flat.bottom_right.x);
            Assert.Equal(0, flat.bottom_right.y);
        }

        [Fact]
        public void Rectangles_with_equal_corners_hash_alike_whatever_their_tag()
        {
            var keys = new HashSet<G2SHAPE.G2RECTANGLE> { new G2SHAPE.G2RECTANGLE() };
            Assert.Contains(new G2SHAPE.G2RECTANGLE(0, 0, 0, 0), keys);
        }

        [Fact]
        public void Rectangle_makes_a_polygon_of_its_four_corners()
        {
            var polygon = new G2SHAPE.G2RECTANGLE(1, 2, 4, 6).make_polygon();
            // Corners run left-top, left-bottom, bottom-right, right-top.
            Assert.Equal(new[] { new G2SHAPE.G2POINT(1, 2), new G2SHAPE.G2POINT(1, 6), new G2SHAPE.G2POINT(4, 6), new G2SHAPE.G2POINT(4, 2) },
                polygon.points());
        }
    }
}
