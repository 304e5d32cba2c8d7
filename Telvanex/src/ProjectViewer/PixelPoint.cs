namespace Telvanex.ProjectViewer
{
    /// <summary>
    /// X and y are given in pixel (graph) coordinates, like when rendering to the window.
    /// </summary>
    public struct PixelPoint
    {
        public int X;
        public int Y;


        public PixelPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public override bool Equals(object Obj)
        {
            // Null or any other boxed type compares unequal.
            if (!(Obj is PixelPoint))
                return false;

            var point = (PixelPoint)Obj;
            if (X == point.X && Y == point.Y)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                // Mixes X and Y with the multipliers 17 and 23, so equal points always hash equal,
                // as Equals requires.
                int hash = 17;
                hash = hash * 23 + X.GetHashCode();
                hash = hash * 23 + Y.GetHashCode();
                return hash;
            }
        }

        public static bool operator ==(PixelPoint a, PixelPoint b)
        {
            // Uses the same field comparison as Equals, so both forms agree.
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(PixelPoint a, PixelPoint b)
        {
            return !(a == b);
        }

    }

}
