// The start: plays the engine's part on the stand-in (stubs/). It builds what the scene holds that
// WorkshopGameFlow needs, registers how to load that scene again, and steps frames for the seconds
// given on the command line.
using System;
using System.Globalization;
using CysaVik;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 3f;
        Host.SceneLoader = BuildScene;
        BuildScene();
        Host.Run(seconds, 60f);
        Console.WriteLine("Ran " + Time.frameCount + " frames; " + Host.Exceptions.Count + " exceptions.");
        return Host.Exceptions.Count == 0 ? 0 : 1;
    }

    private static void BuildScene()
    {
        GameObject camera = new GameObject("Main Camera", typeof(Camera));
        camera.tag = "MainCamera";
        GameObject cube = new GameObject("PIP Puzzle Cube");
        new GameObject("PipCube").transform.SetParent(cube.transform, false);
        new GameObject("Workshop Audio", typeof(WorkshopAudioManager));
        GameObject ui = new GameObject("Workshop UI");
        new GameObject("Pip Dialogue", typeof(PipDialogueCueCatalog)).transform.SetParent(ui.transform, false);
        new GameObject("Workshop Game Flow", typeof(WorkshopGameFlow));
    }
}
