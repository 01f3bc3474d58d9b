// Stand-in for the Unity engine as Heimdall's aett reads it: a random point in the unit circle, scaled.
namespace UnityEngine
{
    public static partial class Random
    {
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, 2f * Mathf.PI), r = (float)System.Math.Sqrt(value);
                return new Vector2((float)System.Math.Cos(angle) * r, (float)System.Math.Sin(angle) * r);
            }
        }
    }

    public partial struct Vector2
    {
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }
}
