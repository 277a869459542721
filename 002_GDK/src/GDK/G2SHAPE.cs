using System.Runtime.InteropServices;
using System;

namespace GDK
{
    /// <summary>
    /// 2D 모양(Shape) 정의
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct G2SHAPE
    {
        /// <summary>
        /// Invalid
        /// </summary>
        public const int SHAPE_INVALID = -1;

        /// <summary>
        /// 점
        /// </summary>
        public const int SHAPE_POINT = 0;

        /// <summary>
        /// 선
        /// </summary>
        public const int SHAPE_LINE = 1;

        /// <summary>
        /// 사각형
        /// </summary>
        public const int SHAPE_RECTANGLE = 2;

        /// <summary>
        /// 폴리곤(Polygon)
        /// </summary>
        public const int SHAPE_POLYGON = 3;

        /// <summary>
        /// Floating Point의 점
        /// </summary>
        public const int SHAPE_POINTF32 = 4;

        /// <summary>
        /// Floating Point의 선
        /// </summary>
        public const int SHAPE_LINEF32 = 5;

        /// <summary>
        /// Floating Point의 사각형
        /// </summary>
        public const int SHAPE_RECTANGLEF32 = 6;

        /// <summary>
        /// Floating Point의  폴리곤(Polygon)
        /// </summary>
        public const int SHAPE_POLYGONF32 = 7;

        /// <summary>
        /// 모든 Shape의 기본 구조체
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BASE
        {
            /// <summary>
            /// 멤버 T
            /// </summary>
            public sbyte _type;

            /// <summary>
            /// Every shape struct puts this one-byte tag first, so native code finds the shape type
            /// at offset 0. The TYPE values run from -1 to 7, which fits in an sbyte.
            /// </summary>
            public BASE(sbyte type)
            {
                _type = type;
            }
            #region 정적 함수
            /// <summary>
            /// 생성자 함수
            /// </summary>
            /// <returns>생성된 개체를 반환한다.</returns>
            public static BASE create()
            {
                // The default base is tagged INVALID, which is -1 as an sbyte. default(BASE) would
                // hold 0 instead, and 0 means POINT.
                return new BASE((sbyte)TYPE.INVALID);
            }
            #endregion
        };

        /// <summary>
        /// 2D의 점(Point)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct G2POINT: IEquatable<G2POINT>
        {
            /// <summary>
            /// 멤버 A
            /// </summary>
            public BASE _base;
            
            /// <summary>
            /// 멤버 B
            /// </summary>
            public Int32 _x;

            /// <summary>
            /// 멤버 C
            /// </summary>
            public Int32 _y;

            /// <summary>
            /// The constructor tags the point as POINT, so native code reading the base byte can
            /// tell it apart from the float form.
            /// </summary>
            public G2POINT(Int32 x, Int32 y)
            {
                _base = new BASE((sbyte)TYPE.POINT);
                _x = x;
                _y = y;
            }
            #region 정적 함수
            /// <summary>
            /// 생성자 함수
            /// </summary>
            /// <returns>생성된 형상을 반환한다.</returns>
            public static G2POINT create()
            {
                // A local struct has to be fully assigned before it can be returned, so every
                // field is set here. The result is the same as new G2POINT(0, 0).
                G2POINT result;

                result._base = new BASE((sbyte)TYPE.POINT);
                result._x = 0;
                result._y = 0;

                return result;
            }
            #endregion

            #region 멤버 함수
            /// <summary>
            /// 설정 함수
            /// </summary>
            /// <param name="x">점의 X 좌표</param>
            /// <param name="y">점의 Y 좌표</param>
            public void set(Int32 x, Int32 y)
            {
                _x = x;
                _y = y;
            }

            /// <summary>
            /// 오프셋 변환
            /// </summary>
            /// <param name="x">X 변환 값</param>
            /// <param name="y">Y 변환 값</param>
            public void offset_by(Int32 x, Int32 y)
            {
                // Int32 addition is unchecked by default, so an offset past the Int32 range wraps
                // around instead of throwing.
                _x += x;
                _y += y;
            }

            /// <summary>
            /// 오프셋 변환
            /// </summary>
            /// <param name="point">변환 점</param>
            public void offset_by(G2POINT point)
            {
                // The shift is passed on as plain coordinates, so only x and y change and the base
                // tag stays as it is.
                offset_by(point.x, point.y);
            }

            public Boolean Equals(G2POINT other)
            {
                // Equality goes through operator ==, which looks only at the coordinates. Two
                // points with different base tags still count as equal.
                return this == other;
            }

            public override Boolean Equals(Object obj)
            {
                // A null argument or an object of another type is not equal.
                return obj is G2POINT other && Equals(other);
            }

            public override Int32 GetHashCode()
            {
                return base.GetHashCode();
            }
            #endregion

            #region Public 특성
            /// <summary>
            /// 특성 X
            /// </summary>
            public Int32 x
            {
                get { return _x; }
                set { _x = value; }
            }

            /// <summary>
            /// 특성 Y
            /// </summary>
            public Int32 y
            {
                get { return _y; }
                set { _y = value; }
            }
            #endregion

            #region 연산자 재정의
            public static Boolean operator ==(G2POINT lhs, G2POINT rhs)
            {
                // Only _x and _y are compared, and _base takes no part.
                return (lhs._x == rhs._x && lhs._y == rhs._y);
            }

            public static Boolean operator !=(G2POINT lhs, G2POINT rhs)
            {
                return !(lhs == rhs);
            }
            #endregion
        };

        /// <summary>
        /// 2D의 점(Point Float)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct G2POINTF32: IEquatable<G2POINTF32>
        {
            /// <summary>
            /// 멤버 A
            /// </summary>
            public BASE _base;

            /// <summary>
            /// 멤버 B
            /// </summary>
            public float _x;

            /// <summary>
            /// 멤버 C
            /// </summary>
            public float _y;

            public G2POINTF32(float x, float y)
            {
                // The float point is tagged POINTF32 rather than POINT, so the two layouts stay
                // distinct when passed to native code.
                _base = new BASE((sbyte)TYPE.POINTF32);
                _x = x;
                _y = y;
            }
            #region 정적 함수
            /// <summary>
            /// 생성자 함수
            /// </summary>
            /// <returns>생성된 형상을 반환한다.</returns>
            public static G2POINTF32 create()
            {
                G2POINTF32 result;

                result._base = new BASE((sbyte)TYPE.POINTF32);
                result._x = 0.0f;
                result._y = 0.0f;

                return result;
            }
            #endregion

            #region 멤버 함수
            /// <summary>
            /// 설정 함수
            /// </summary>
            /// <param name="x">점의 X 좌표</param>
            /// <param name="y">점의 Y 좌표</param>
            public void set(float x, float y)
            {
                _x = x;
                _y = y;
            }

            /// <summary>
            /// 오프셋 변환
            /// </summary>
            /// <param name="x">X 변환 값</param>
            /// <param name="y">Y 변환 값</param>
            public void offset_by(float x, float y)
            {
                // Float addition rounds to about seven significant digits, so adding a small
                // offset to a large coordinate can leave the coordinate unchanged.
                _x += x;
                _y += y;
            }

            /// <summary>
            /// 오프셋 변환
            /// </summary>
            /// <param name="point">변환 점</param>
            public void offset_by(G2POINTF32 point)
            {
                offset_by(point.x, point.y);
            }


            public Boolean Equals(G2POINTF32 other)
            {
                return this == other;
            }

            public override Boolean Equals(Object obj)
            {
                return obj is G2POINTF32 other && Equals(other);
            }

            public override Int32 GetHashCode()
            {
                return base.GetHashCode();
            }
            #endregion

            #region Public 특성
            /// <summary>
            /// 특성 X
            /// </summary>
            public float x
            {
                get { return _x; }
                set { _x = value; }
            }

            /// <summary>
            /// 특성 Y
            /// </summary>
            public float y
            {
                get { return _y; }
                set { _y = value; }
            }
            #endregion

            #region 연산자 재정의
            public static Boolean operator ==(G2POINTF32 lhs, G2POINTF32 rhs)
            {
                // Floats are compared exactly here, and NaN never equals anything. A point holding
                // NaN is therefore unequal even to itself.
                return (lhs._x == rhs._x && lhs._y == rhs._y);
            }

            public static Boolean operator !=(G2POINTF32 lhs, G2POINTF32 rhs)
            {
                return !(lhs == rhs);
            }
            #endregion
        };

        /// <summary>
        /// 2D의 선(Line)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct G2LINE: IEquatable<G2LINE>
        {
            /// <summary>
            /// 멤버 A
            /// </summary>
            public BASE _base;

            /// <summary>
            /// 멤버 B
            /// </summary>
            public G2POINT _start;

            /// <summary>
            /// 멤버 D
            /// </summary>
            public G2POINT _end;

            /// <summary>
            /// Each endpoint carries its own POINT tag inside the line's layout, after the line's
            /// LINE tag, so native code sees three tags in a row.
            /// </summary>
            public G2LINE(Int32 x1, Int32 y1, Int32 x2, Int32 y2)
            {
                _base = new BASE((sbyte)TYPE.LINE);
                _start = new G2POINT(x1, y1);
                _end = new G2POINT(x2, y2);
            }

            /// <summary>
            /// This forwards to the coordinate constructor, so the endpoints are rebuilt with fresh
            /// POINT tags whatever tags start and end had.
            /// </summary>
            public G2LINE(G2POINT start, G2POINT end) : this(start._x, start._y, end._x, end._y) { }
            #region 정적 함수
            /// <summary>
            /// 생성자 함수
            /// </summary>
            /// <returns>생성된 형상을 반환한다.</returns>
            public static G2LINE create()
            {
                G2LINE result;

                result._base = new BASE((sbyte)TYPE.LINE);
                result._start = G2POINT.create();
                result._end = G2POINT.create();

                return result;
            }
            #endregion

            #region 멤버 함수
            /// <summary>
            /// 설정 함수
            /// </summary>
            /// <param name="start">선의 시작점</param>
            /// <param name="end">선의 끝점</param>
            public void set(G2POINT start, G2POINT end)
            {
                _start = start;
                _end = end;
            }

            /// <summary>
            /// 오프셋 변환
            /// </summary>
            /// <param name="point">변환 점</param>
            public void offset_by(G2POINT point)
            {
                // Both endpoints move by the same amount, so the line keeps its length and
                // direction.
                _start.offset_by(point);
                _end.offset_by(point);
            }

            /// <summary>
            /// 선을 이용한 사각형 작성
            /// </summary>
            /// <returns>사각형</returns>
            public G2RECTANGLE make_rectangle()
            {
                // The rectangle carries the RECTANGLE tag, with zero corners unless the line spans
                // both axes.
                G2RECTANGLE result = new G2RECTANGLE(0, 0, 0, 0);

                // A horizontal, vertical or zero-length line fails this test, so the rectangle
                // keeps its zero corners.
                if ((_start.x != _end.x) && (_start.y != _end.y))
                {
                    // Min and Max order the corners, so the direction of the line does not matter.
                    // A line from (5, 9) to (2, 1) gives left 2, top 1, right 5 and bottom 9.
                    Int32 left = Math.Min(_start.x, _end.x);
                    Int32 right = Math.Max(_start.x, _end.x);
                    Int32 top = Math.Min(_start.y, _end.y);
                    Int32 bottom = Math.Max(_start.y, _end.y);

                    // set replaces only the two corners, so the base tag stays RECTANGLE.
                    result.set(new G2POINT(left, top), new G2POINT(right, bottom));
                }

                return result;
            }

            public Int32 length()
            {
                // The difference is taken in Int32, so the endpoints must lie less than the Int32
                // range apart. Squaring happens in double, so dx * dx itself cannot overflow.
                Int32 dx = Math.Abs(_start.x - _end.x);
                Int32 dy = Math.Abs(_start.y - _end.y);

                // From (0, 0) to (3, 4) the length is the square root of 25, which is 5. From (0,
                // 0) to (1, 1) it is 1.414, which rounds to 1. Math.Round rounds halves to even by
                // default, so 2.5 becomes 2.
                return (Int32)Math.Round(Math.Sqrt((double)dx * dx + (double)dy * dy));
            }

            public Boolean Equals(G2LINE other)
            {
                return this == other;
            }

            public override Boolean Equals(Object obj)
            {
                return obj is G2LINE other && Equals(other);
            }

            public override Int32 GetHashCode()
            {
                return base.GetHashCode();
            }
            #endregion

            #region Public 특성
            /// <summary>
            /// 특성 Start
            /// </summary>
            public G2POINT start
            {
                get { return _start; }
                set { _start = value; }
            }

            /// <summary>
            /// 특성 End
            /// </summary>
            public G2POINT end
            {
                get { return _end; }
                set { _end = value; }
            }
            #endregion

            #region 연산자 재정의
            public static Boolean operator ==(G2LINE lhs, G2LINE rhs)
            {
                // Endpoints are compared in order, so a line and its reverse are not equal.
                return (lhs._start == rhs._start && lhs._end == rhs._end);
            }

            public static Boolean operator !=(G2LINE lhs, G2LINE rhs)
            {
                return !(lhs == rhs);
            }
            #endregion
        };

        /// <summary>
        /// 2D의 선(Line Float)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct G2LINEF32 : IEquatable<G2LINEF32>
        {
            /// <summary>
            /// 멤버 A
            /// </summary>
            public BASE _base;

            /// <summary>
            /// 멤버 B
            /// </summary>
            public G2POINTF32 _start;

            /// <summary>
            /// 멤버 D
            /// </summary>
            public G2POINTF32 _end;

            public G2LINEF32(float x1, float y1, float x2, float y2)
            {
                _base = new BASE((sbyte)TYPE.LINEF32);
                _start = new G2POINTF32(x1, y1);
                _end = new G2POINTF32(x2, y2);
            }

            public G2LINEF32(G2POINTF32 start, G2POINTF32 end) : this(start._x, start._y, end._x, end._y) { }
            #region 정적 함수
            /// <summary>
            /// 생성자 함수
            /// </summary>
            /// <returns>생성된 형상을 반환한다.</returns>
            public static G2LINEF32 create()
            {
                G2LINEF32 result;

                result._base = new BASE((sbyte)TYPE.LINEF32);
                result._start = G2POINTF32.create();
                result._end = G2POINTF32.create();

                return result;
            }
            #endregion

            #region 멤버 함수
            /// <summary>
            /// 설정 함수
            /// </summary>
            /// <param name="start">선의 시작점</param>
            /// <param name="end">선의 끝점</param>
            public void set(G2POINTF32 start, G2POINTF32 end)
            {
                _start = start;
                _end = end;
            }

            /// <summary>
            /// 오프셋 변환
            /// </summary>
            /// <param name="point">변환 점</param>
            public void offset_by(G2POINTF32 point)
            {
                _start.offset_by(point);
                _end.offset_by(point);
            }

            /// <summary>
            /// 선을 이용한 사각형 작성
            /// </summary>
            /// <returns>사각형</returns>
            public G2RECTANGLEF32 make_rectangle()
            {
                // This starts from create(), so for a line that does not span both axes the result
                // carries the RECTANGLEF32 tag with zero corners.
                G2RECTANGLEF32 result = G2RECTANGLEF32.create();

                if ((_start.x != _end.x) && (_start.y != _end.y))
                {
                    // Math.Min and Math.Max on floats return NaN if either coordinate is NaN.
                    float left = Math.Min(_start.x, _end.x);
                    float right = Math.Max(_start.x, _end.x);
                    float top = Math.Min(_start.y, _end.y);
                    float bottom = Math.Max(_start.y, _end.y);

                    result.set(new G2POINTF32(left, top), new G2POINTF32(right, bottom));
                }

                return result;
            }

            public float length()
            {
                float dx = Math.Abs(_start.x - _end.x);
                float dy = Math.Abs(_start.y - _end.y);

                // The squares are computed in float and widened to double only for Sqrt. The
                // result is rounded to a whole number, so (0, 0) to (1, 2) gives the square root
                // of 5, which is 2.236, and returns 2.
                return (float)Math.Round(Math.Sqrt(dx * dx + dy * dy));
            }
            public Boolean Equals(G2LINEF32 other)
            {
                return this == other;
            }

            public override Boolean Equals(Object obj)
            {
                return obj is G2LINEF32 other && Equals(other);
            }

            public override Int32 GetHashCode()
            {
                return base.GetHashCode();
            }
            #endregion

            #region Public 특성
            /// <summary>
            /// 특성 Start
            /// </summary>
            public G2POINTF32 start
            {
                get { return _start; }
                set { _start = value; }
            }

            /// <summary>
            /// 특성 End
            /// </summary>
            public G2POINTF32 end
            {
                get { return _end; }
                set { _end = value; }
            }
            #endregion

            #region 연산자 재정의
            public static Boolean operator ==(G2LINEF32 lhs, G2LINEF32 rhs)
            {
                return lhs._start == rhs._start && lhs._end == rhs._end;
            }

            public static Boolean operator !=(G2LINEF32 lhs, G2LINEF32 rhs)
            {
                return !(lhs == rhs);
            }
            #endregion
        };

        /// <summary>
        /// 2D의 사각형(Rectangle)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct G2RECTANGLE: IEquatable<G2RECTANGLE>
        {
            /// <summary>
            /// 멤버 A
            /// </summary>
            public BASE _base;
            /// <summary>
            /// Nothing here enforces that left_top really lies above and left of bottom_right. The
            /// constructor and set store whatever corners they are given.
            /// </summary>
            public G2POINT _left_top;
            public G2POINT _bottom_right;

            /// <summary>
            /// x1 and y1 become the left-top corner, and x2 and y2 become the bottom-right corner.
            /// </summary>
            public G2RECTANGLE(Int32 x1, Int32 y1, Int32 x2, Int32 y2)
            {
                _base = new BASE((sbyte)TYPE.RECTANGLE);
                _left_top = new G2POINT(x1, y1);
                _bottom_right = new G2POINT(x2, y2);
            }

            /// <summary>
            /// The corners are copied by coordinate, so they get fresh POINT tags.
            /// </summary>
            public G2RECTANGLE(G2POINT lt, G2POINT br) : this(lt._x, lt._y, br._x, br._y) { }
            #region 멤버 함수
            /// <summary>
            /// 설정 함수
            /// </summary>
            /// <param name="lt">사각형의 왼쪽 상단점</param>
            /// <param name="br">사각형의 오른쪽 하단점</param>
            public void set(G2POINT lt, G2POINT br)
            {
                _left_top = lt;
                _bottom_right = br;
            }

            /// <summary>
            /// 오프셋 변환
            /// </summary>
            /// <param name="point">변환 점</param>
            public void offset_by(G2POINT point)
            {
                _left_top.offset_by(point);
                _bottom_right.offset_by(point);
            }

            /// <summary>
            /// 사각형을 이용한 폴리곤 작성
            /// </summary>
            /// <returns>폴리곤</returns>
            public g2polygon make_polygon()
            {
                g2polygon result = new g2polygon();

                // Corners are added in the order left-top, left-bottom, bottom-right, right-top,
                // and the first point is not repeated at the end. The rectangle (1, 2) to (4, 6)
                // gives (1, 2), (1, 6), (4, 6) and (4, 2).
                result.add_point(_left_top);
                result.add_point(new G2POINT(_left_top.x, _bottom_right.y));
                result.add_point(_bottom_right);
                result.add_point(new G2POINT(_bottom_right.x, _left_top.y));

                return result;
            }

            public Boolean Equals(G2RECTANGLE other)
            {
                return this == other;
            }

            public override Boolean Equals(Object obj)
            {
                return obj is G2RECTANGLE other && Equals(other);
            }

            public override Int32 GetHashCode()
            {
                // The corners' coordinates, as operator == compares them; the base tags take no
                // part.
                return (_left_top._x, _left_top._y, _bottom_right._x, _bottom_right._y).GetHashCode();
            }
            #endregion

            #region Public 특성
            /// <summary>
            /// 특성 LeftTop
            /// </summary>
            public G2POINT left_top
            {
                get { return _left_top; }
                set { _left_top = value; }
            }

            /// <summary>
            /// 특성 BottomRight
            /// </summary>
            public G2POINT bottom_right
            {
                get { return _bottom_right; }
                set { _bottom_right = value; }
            }
            #endregion

            #region 연산자 재정의
            public static Boolean operator ==(G2RECTANGLE lhs, G2RECTANGLE rhs)
            {
                // The base tag is ignored, so a rectangle built with new and one built with the
                // constructor compare equal when their corners match.
                return (lhs._left_top == rhs._left_top && lhs._bottom_right == rhs._bottom_right);
            }

            public static Boolean operator !=(G2RECTANGLE lhs, G2RECTANGLE rhs)
            {
                return !(lhs == rhs);
            }
            #endregion
        };

        /// <summary>
        /// 2D의 사각형(Rectangle Float)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct G2RECTANGLEF32 : IEquatable<G2RECTANGLEF32>
        {
            /// <summary>
            /// 멤버 A
            /// </summary>
            public BASE _base;
            public G2POINTF32 _left_top;
            public G2POINTF32 _bottom_right;

            public G2RECTANGLEF32(float x1, float y1, float x2, float y2)
            {
                _base = new BASE((sbyte)TYPE.RECTANGLEF32);
                _left_top = new G2POINTF32(x1, y1);
                _bottom_right = new G2POINTF32(x2, y2);
            }

            public G2RECTANGLEF32(G2POINTF32 lt, G2POINTF32 br) : this(lt._x, lt._y, br._x, br._y) { }
            #region 정적 함수
            /// <summary>
            /// 생성자 함수
            /// </summary>
            /// <returns>생성된 형상을 반환한다.</returns>
            public static G2RECTANGLEF32 create()
            {
                G2RECTANGLEF32 result;

                result._base = new BASE((sbyte)TYPE.RECTANGLEF32);
                result._left_top = G2POINTF32.create();
                result._bottom_right = G2POINTF32.create();

                return result;
            }
            #endregion

            #region 멤버 함수
            /// <summary>
            /// 설정 함수
            /// </summary>
            /// <param name="lt">사각형의 왼쪽 상단점</param>
            /// <param name="br">사각형의 오른쪽 하단점</param>
            public void set(G2POINTF32 lt, G2POINTF32 br)
            {
                _left_top = lt;
                _bottom_right = br;
            }

            /// <summary>
            /// 오프셋 변환
            /// </summary>
            /// <param name="point">변환 점</param>
            public void offset_by(G2POINTF32 point)
            {
                _left_top.offset_by(point);
                _bottom_right.offset_by(point);
            }

            /// <summary>
            /// 사각형을 이용한 폴리곤 작성
            /// </summary>
            /// <returns>폴리곤</returns>
            public g2polygon_f32 make_polygon()
            {
                g2polygon_f32 result = new g2polygon_f32();

                // Same corner order as the integer form: left-top, left-bottom, bottom-right,
                // right-top, with no closing repeat.
                result.add_point(_left_top);
                result.add_point(new G2POINTF32(_left_top.x, _bottom_right.y));
                result.add_point(_bottom_right);
                result.add_point(new G2POINTF32(_bottom_right.x, _left_top.y));

                return result;
            }

            public Boolean Equals(G2RECTANGLEF32 other)
            {
                return this == other;
            }

            public override Boolean Equals(Object obj)
            {
                return obj is G2RECTANGLEF32 other && Equals(other);
            }

            public override Int32 GetHashCode()
            {
                return base.GetHashCode();
            }
            #endregion

            #region Public 특성
            /// <summary>
            /// 특성 LeftTop
            /// </summary>
            public G2POINTF32 left_top
            {
                get { return _left_top; }
                set { _left_top = value; }
            }

            /// <summary>
            /// 특성 BottomRight
            /// </summary>
            public G2POINTF32 bottom_right
            {
                get { return _bottom_right; }
                set { _bottom_right = value; }
            }
            #endregion

            #region 연산자 재정의
            public static Boolean operator ==(G2RECTANGLEF32 lhs, G2RECTANGLEF32 rhs)
            {
                return (lhs._left_top == rhs._left_top && lhs._bottom_right == rhs._bottom_right);
            }

            public static Boolean operator !=(G2RECTANGLEF32 lhs, G2RECTANGLEF32 rhs)
            {
                return !(lhs == rhs);
            }
            #endregion
        };

        /// <summary>
        /// 2D의 폴리곤(Polygon)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct G2POLYGON
        {
            /// <summary>
            /// 멤버 A
            /// </summary>
            public BASE _base;

            /// <summary>
            /// 멤버 B
            /// </summary>
            public IntPtr _ptr;

            /// <summary>
            /// 멤버 C
            /// </summary>
            public uint _len;

            /// <summary>
            /// This struct neither allocates nor frees the memory _ptr refers to. Whoever owns that
            /// memory must keep it alive and unmoved while native code reads it.
            /// </summary>
            public G2POLYGON(IntPtr ptr, uint len)
            {
                _base = new BASE((sbyte)TYPE.POLYGON);
                _ptr = ptr;
                _len = len;
            }
            #region 정적 함수
            /// <summary>
            /// 생성자 함수
            /// </summary>
            /// <returns>생성된 형상을 반환한다.</returns>
            public static G2POLYGON create()
            {
                // An empty polygon is a null pointer with a length of 0, tagged POLYGON.
                return new G2POLYGON(IntPtr.Zero, 0);
            }
            #endregion
        };

        /// <summary>
        /// 2D의 폴리곤(Polygon Float)
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct G2POLYGONF32
        {
            /// <summary>
            /// 멤버 A
            /// </summary>
            public BASE _base;

            /// <summary>
            /// 멤버 B
            /// </summary>
            public IntPtr _ptr;

            /// <summary>
            /// 멤버 C
            /// </summary>
            public uint _len;

            public G2POLYGONF32(IntPtr ptr, uint len)
            {
                // This is tagged POLYGONF32, so native code reads the memory behind _ptr as the
                // float form.
                _base = new BASE((sbyte)TYPE.POLYGONF32);
                _ptr = ptr;
                _len = len;
            }
            #region 정적 함수
            /// <summary>
            /// 생성자 함수
            /// </summary>
            /// <returns>생성된 형상을 반환한다.</returns>
            public static G2POLYGONF32 create()
            {
                // An empty float polygon is a null pointer with a length of 0.
                return new G2POLYGONF32(IntPtr.Zero, 0);
            }
            #endregion
        };

        /// <summary>
        /// 형상 플래그 정의
        /// </summary>
        public struct TYPE
        {
            /// <summary>
            /// These values match the SHAPE_ constants of G2SHAPE one for one, and each one fits in
            /// the sbyte base tag.
            /// </summary>
            public const int INVALID = -1;
            /// <summary>
            /// 점
            /// </summary>
            public const int POINT = 0; //< 점

            /// <summary>
            /// 선
            /// </summary>
            public const int LINE = 1; //< 선

            /// <summary>
            /// 사각형
            /// </summary>
            public const int RECTANGLE = 2; //< 사각형

            /// <summary>
            /// 폴리곤
            /// </summary>
            public const int POLYGON = 3; //< 폴리곤

            /// <summary>
            /// 점Float
            /// </summary>
            public const int POINTF32 = 4; //< 점

            /// <summary>
            /// 선Float
            /// </summary>
            public const int LINEF32 = 5; //< 선

            /// <summary>
            /// 사각형Float
            /// </summary>
            public const int RECTANGLEF32 = 6; //< 사각형

            /// <summary>
            /// 폴리곤Float
            /// </summary>
            public const int POLYGONF32 = 7; //< 폴리곤
        };
    }
}
