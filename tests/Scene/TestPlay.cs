// Test support: the small ways of playing the game that several test files share.
using System;
using CysaVik;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace Workshop.Tests
{
    internal static class TestPlay
    {
        // Menu → Enter → wake → Seated, then SKIP TUTORIAL: gameplay with the timer running.
        public static WorkshopGameFlow StartPastTutorial(Action<WorkshopGameFlow> configure = null)
        {
            WorkshopGameFlow flow = WorkshopScene.Build(configure);
            Host.Step();
            Tap(Keyboard.current.enterKey);
            Host.Run(9.2f);
            WorkshopScene.Click(WorkshopScene.Find<Button>("Workshop UI/Gameplay HUD/Dialogue Panel/SKIP TUTORIAL"));
            return flow;
        }

        // A key down for one frame and up on the next.
        public static void Tap(ButtonControl key)
        {
            Host.Press(key);
            Host.Step();
            Host.Release(key);
            Host.Step();
        }

        // A left click at a screen point, a frame each for the move, the press and the release.
        public static void Click(Vector2 point)
        {
            Host.MovePointer(point);
            Host.Step();
            Host.Press(Mouse.current.leftButton);
            Host.Step();
            Host.Release(Mouse.current.leftButton);
            Host.Step();
        }

        // Clicks a part of the cube through the main camera.
        public static void ClickPart(GameObject cube, string name)
        {
            Vector2 point = CubeScene.ScreenPoint(Camera.main, CubeScene.Find(cube, name));
            WorkshopScene.Drag(Mouse.current.leftButton, point, point);
        }

        // Steps frames until the condition holds, at most the given seconds of unscaled time.
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            for (int frame = 0; frame < seconds * 60f; frame++)
            {
                if (condition()) return true;
                Host.Step();
            }
            return condition();
        }

        public static string State(WorkshopGameFlow flow) => WorkshopScene.Read<object>(flow, "state").ToString();

        public static TextMeshProUGUI Subtitles() => WorkshopScene.Find<TextMeshProUGUI>("Workshop UI/Gameplay HUD/Dialogue Panel/Dialogue Subtitles");
    }
}
