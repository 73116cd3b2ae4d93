// Stand-in for the Unity engine (not the engine): IMGUI's automatic layout calls; areas draw nothing and buttons are never clicked.
namespace UnityEngine
{
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, string text, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return false;
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption(height);
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly float FixedHeight;

        internal GUILayoutOption(float fixedHeight)
        {
            FixedHeight = fixedHeight;
        }
    }
}
