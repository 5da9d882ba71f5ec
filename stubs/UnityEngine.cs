// Stand-in for UnityEngine: only the members that the plugin and the game stand-in call. The
// engine itself is not rebuilt; a coroutine's WaitForSeconds keeps its seconds so that the
// host's part can read each wait, as Unity's scheduler does.
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public static class Time
    {
        public static float deltaTime => 0.02f;
    }

    public static class Random
    {
        private static readonly System.Random random = new();

        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    public class WaitForSeconds
    {
        public readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent
    {
        public float speed;
    }
}
