// Stand-in for the Unity engine (UnityEngine), which can't be had here: only the members that the
// plug-in, the game stand-in and the example host use. It renders nothing.
using System.Diagnostics;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
    }
}
