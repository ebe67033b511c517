/*
 * A mutable pair of float coordinates; the constructor takes x, then y.
 */
namespace ComputerVisionLibrary
{
    public class PointFloat : IPointFloat
    {
        public PointFloat(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; }
    }
}
