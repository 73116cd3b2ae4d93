/*
 * Draws an on-screen panel of three buttons and passes each press to the first WorkshopGameFlow
 * found in the scene. The flow reference is looked up in Awake. It is looked up again whenever it
 * is null, both in OnGUI and through ResolveFlow, so a flow created after this component still
 * gets found. The same three actions are also public methods and inspector context-menu entries,
 * and these carry no editor check of their own.
 */
using UnityEngine;

namespace CysaVik
{
    /// <summary>
    /// Developer-only button panel for triggering the win and failure endings and skipping the timer.
    /// Gated on Application.isEditor — never appears in Build and Run.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorkshopEndingDebugControls : MonoBehaviour
    {
        /// <summary>
        /// Panel size and offset are in screen pixels. The three 32-pixel buttons take 96 of the
        /// 160-pixel height, leaving room for the window title and spacing.
        /// </summary>
        private const float PanelWidth = 246f;
        private const float PanelHeight = 160f;
        private const float PanelInset = 18f;
        private const float ButtonHeight = 32f;

        private WorkshopGameFlow flow;

        private void Awake()
        {
            flow = Object.FindFirstObjectByType<WorkshopGameFlow>();
        }

        private void OnGUI()
        {
            if (!Application.isEditor)
            {
                return;
            }

            if (flow == null)
            {
                flow = Object.FindFirstObjectByType<WorkshopGameFlow>();
            }

            // Nothing is drawn while no flow exists; the search repeats on the next OnGUI call.
            if (flow == null)
            {
                return;
            }

            GUILayout.BeginArea(new Rect(PanelInset, PanelInset, PanelWidth, PanelHeight), "ENDING SEQUENCE TESTS", GUI.skin.window);

            if (GUILayout.Button("Trigger Win Ending", GUILayout.Height(ButtonHeight)))
            {
                TriggerWinEnding();
            }

            if (GUILayout.Button("Trigger Failure Ending", GUILayout.Height(ButtonHeight)))
            {
                TriggerFailureEnding();
            }

            bool canSkip = flow.CanDebugSkipTimerToOneSecond;
            // The prior GUI.enabled value is saved and restored so the greyed-out state applies
            // only to the skip button and does not leak into later GUI drawing.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && canSkip;

            if (GUILayout.Button("Skip Timer to 00:01", GUILayout.Height(ButtonHeight)))
            {
                SkipTimerToOneSecond();
            }

            GUI.enabled = wasEnabled;

            GUILayout.EndArea();
        }

        [ContextMenu("Trigger Win Ending")]
        public void TriggerWinEnding()
        {
            WorkshopGameFlow resolved = ResolveFlow();
            if (resolved != null)
            {
                resolved.DebugTriggerWin();
            }
        }

        [ContextMenu("Trigger Failure Ending")]
        public void TriggerFailureEnding()
        {
            WorkshopGameFlow resolved = ResolveFlow();
            if (resolved != null)
            {
                resolved.DebugTriggerFailure();
            }
        }

        [ContextMenu("Skip Timer to 00:01")]
        public void SkipTimerToOneSecond()
        {
            WorkshopGameFlow resolved = ResolveFlow();
            if (resolved != null)
            {
                resolved.DebugSkipTimerToOneSecond();
            }
        }

        /// <summary>
        /// Returns null when the scene has no WorkshopGameFlow, and each caller then does nothing.
        /// </summary>
        private WorkshopGameFlow ResolveFlow()
        {
            if (flow == null)
            {
                flow = Object.FindFirstObjectByType<WorkshopGameFlow>();
            }

            return flow;
        }
    }
}
