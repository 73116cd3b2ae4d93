// Stand-in for the Unity engine (not the engine): IMGUI's global state, skin and styles; nothing is drawn.
namespace UnityEngine
{
    public static class GUI
    {
        private static GUISkin currentSkin;

        public static bool enabled { get; set; } = true;

        public static GUISkin skin
        {
            get
            {
                if (currentSkin == null)
                {
                    currentSkin = new GUISkin();
                }
                return currentSkin;
            }
            set { currentSkin = value; }
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        internal GUISkin()
        {
        }

        public GUIStyle window { get; set; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        internal GUIStyle()
        {
        }
    }
}
