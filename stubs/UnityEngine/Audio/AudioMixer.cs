// Stand-in for the Unity engine (not the engine): anchors the UnityEngine.Audio namespace the game imports but does not use.
namespace UnityEngine.Audio
{
    internal sealed class AudioNamespaceAnchor
    {
    }
}
