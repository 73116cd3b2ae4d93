/*
 * Public list of the tutorial guide steps that can be previewed, with None as the zero default and
 * Pickup declared last.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Haven;
using Vesper;

namespace CysaVik
{
    public enum PipTutorialGuidePreviewStep
    {
        None,
        Calculator,
        Paper,
        Rotation,
        MazeRelease,
        MazeTilt,
        Pickup
    }
}
