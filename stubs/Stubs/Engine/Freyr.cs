// Stand-in for the Unity engine as Freyr's aett reads it: a random point inside the unit circle, a Vector2 scaled.
namespace UnityEngine
{
    public static partial class Random
    {
        public static Vector2 insideUnitCircle
        {
            get
            {
                double a = Range(0f, 2f * Mathf.PI), r = System.Math.Sqrt(value);
                return new Vector2((float)(System.Math.Cos(a) * r), (float)(System.Math.Sin(a) * r));
            }
        }
    }

    public partial struct Vector2
    {
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }
}
