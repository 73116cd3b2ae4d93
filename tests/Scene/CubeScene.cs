using UnityEngine;
using Vesper;

namespace Workshop.Tests
{
    // The puzzle cube as the scene holds it, built in code: a unit cube at the origin whose six
    // face assemblies point outward along distinct axes (local +z of each face is its outward
    // normal), holding only the parts some line of the game looks up.
    internal static class CubeScene
    {
        // Calculator keys as the player sees them, top row first, left to right.
        public static readonly string[][] KeyRows =
        {
            new[] { "Clear", "Delete", "Open", "Close" },
            new[] { "7", "8", "9", "Divide" },
            new[] { "4", "5", "6", "Multiply" },
            new[] { "1", "2", "3", "Subtract" },
            new[] { "0", "Sqrt", "Equals", "Add" },
        };

        public static GameObject Build()
        {
            GameObject root = new GameObject("PIP Puzzle Cube");
            Transform pip = Node("PipCube", root.transform, Vector3.zero);
            // Cube body: the flow's core bounds and framing read its renderer (CacheCubeGeometry).
            Transform frame = Shape("Frame", pip, Vector3.zero, Vector3.one * 0.98f).transform;

            // Face assemblies: the flow's SetupFaceTargets and VesperCubeOrbit.SoftLockNearestFace.
            Transform calculator = Face("VesperCalculator", pip, Vector3.back, Vector3.up);
            Transform routing = Face("PuzzleA", pip, Vector3.right, Vector3.up);
            Transform regulator = Face("RegulatorAssembly", pip, Vector3.left, Vector3.up);
            Transform optical = Face("OpticalAssembly", pip, Vector3.forward, Vector3.up);
            Transform maze = Face("MazeAssembly", pip, Vector3.up, Vector3.forward);
            Transform vault = Face("VaultAssembly", pip, Vector3.down, Vector3.forward);

            // Calculator: 20 Key_* children of one panel, ScreenCenter/ScreenFacing (VesperCalculator.Awake).
            // Local +x is the viewer's left, so the keypad's first column sits at +0.4.
            for (int row = 0; row < KeyRows.Length; row++)
                for (int column = 0; column < KeyRows[row].Length; column++)
                    Part("Key_" + KeyRows[row][column], calculator, new Vector3(0.4f - 0.1f * column, 0.12f - 0.1f * row, 0.015f), new Vector3(0.08f, 0.08f, 0.03f));
            Node("ScreenCenter", calculator, new Vector3(0.25f, 0.32f, 0.01f));
            Node("ScreenFacing", calculator, new Vector3(0.25f, 0.32f, 0.11f));
            // Pip's screen on the calculator face: the flow (Frame/PIP_PixelScreen) and VesperCalculator's display.
            // Its local y points outward, as the flow's gaze (UpdatePipGaze) reads it.
            Transform pipScreen = OnFace(Shape("PIP_PixelScreen", frame, Vector3.zero, new Vector3(0.34f, 0.01f, 0.12f)), calculator, new Vector3(0.25f, 0.32f, 0.005f));
            pipScreen.rotation = calculator.rotation * Quaternion.Euler(90f, 0f, 0f);
            pipScreen.gameObject.AddComponent<PipPixelScreen>();
            // Paper beside the keypad: the flow binds OpticalAssembly/PAPER but uses it on the calculator face; VesperWritingPaper.
            GameObject paper = new GameObject("PAPER");
            paper.transform.SetParent(optical, false);
            paper.AddComponent<MeshFilter>().sharedMesh = PaperMesh(0.36f, 0.8f);
            paper.AddComponent<MeshRenderer>().sharedMaterial = NewMaterial();
            OnFace(paper.transform, calculator, new Vector3(-0.22f, 0f, 0.012f));

            // Power routing (VesperRouting.Awake): panel PuzzleA, markers, levers, lamps, CONFIRM, screen.
            Node("RegisterPivotA", routing, new Vector3(0f, 0.45f, 0.02f));
            Node("A_LocalUp", routing, new Vector3(0f, 0.1f, 0f));
            Node("A_LocalOut", routing, new Vector3(0f, 0f, 0.1f));
            for (int i = 0; i < 3; i++)
            {
                float x = 0.2f - 0.2f * i;
                Shape("LeverA_" + (i + 1), routing, new Vector3(x, -0.05f, 0.02f), Vector3.one * 0.04f);
                Node("RouteHigh_" + (i + 1), routing, new Vector3(x, 0.25f, 0.01f));
                Node("RouteLow_" + (i + 1), routing, new Vector3(x, 0.15f, 0.01f));
                Shape("RouteStage_" + (i + 1), routing, new Vector3(x, 0.2f, 0.01f), new Vector3(0.05f, 0.05f, 0.01f));
            }
            Shape("RouteTest", routing, new Vector3(0f, -0.3f, 0.02f), new Vector3(0.2f, 0.08f, 0.03f));
            Shape("A_PixelScreen", routing, new Vector3(0f, 0.32f, 0.005f), new Vector3(0.5f, 0.15f, 0.01f)).AddComponent<PipPixelScreen>();

            // Pressure regulator (VesperPressure.Awake): wheel 0.22 below the needle, needle 0.03 out from the gauge body.
            Part("B_Wheel", regulator, new Vector3(0f, -0.2f, 0.03f), new Vector3(0.16f, 0.16f, 0.03f));
            Node("B_GaugeBody", regulator, new Vector3(0f, 0.02f, 0f));
            Node("B_Needle", regulator, new Vector3(0f, 0.02f, 0.03f));
            Node("B_RegisterHinge", regulator, new Vector3(0f, 0.42f, 0.02f));
            Shape("B_TargetBand", regulator, new Vector3(0f, 0.02f, 0.02f), Vector3.one * 0.01f);
            Shape("B_Liquid", regulator, new Vector3(0.3f, 0f, 0.03f), new Vector3(0.066f, 0.266f, 0.066f));
            Shape("B_SignalCoil", regulator, new Vector3(-0.3f, 0.3f, 0.01f), new Vector3(0.06f, 0.06f, 0.02f));

            // Optical index (VesperOptics.Awake): bed-to-focus is the press axis, C_FocusKey the pressable cap.
            Node("C_Rotor", optical, new Vector3(0f, 0.05f, 0.02f));
            Node("C_Bed", optical, new Vector3(0f, 0.05f, 0f));
            Node("C_Focus", optical, new Vector3(0f, 0.05f, 0.04f));
            Part("C_FocusKey", optical, new Vector3(0f, -0.25f, 0.02f), new Vector3(0.12f, 0.12f, 0.03f));
            Shape("C_Target", optical, new Vector3(0f, 0.05f, 0.03f), new Vector3(0.05f, 0.05f, 0.01f));
            Node("C_RegisterHinge", optical, new Vector3(0f, 0.42f, 0.02f));
            for (int i = 0; i < 3; i++)
                Shape("C_Hit" + (i + 1), optical, new Vector3(0.1f - 0.1f * i, 0.3f, 0.01f), Vector3.one * 0.04f);
            Shape("C_SignalCoil", optical, new Vector3(-0.3f, 0.3f, 0.01f), new Vector3(0.06f, 0.06f, 0.02f));

            // Gravity maze (VesperLabyrinth.Awake, the flow's tilt view): floor, glass, marble, one wall, exit, RELEASE, panel hinge.
            Node("D_RegisterHinge", maze, new Vector3(0f, 0.42f, 0.02f));
            Shape("D_Floor", maze, new Vector3(0f, 0.05f, 0.005f), new Vector3(0.8f, 0.7f, 0.01f));
            Shape("D_Glass", maze, new Vector3(0f, 0.05f, 0.06f), new Vector3(0.8f, 0.7f, 0.005f));
            Shape("D_Ball", maze, new Vector3(-0.3f, 0.3f, 0.03f), Vector3.one * 0.04f);
            Shape("D_Wall", maze, new Vector3(-0.15f, 0.1f, 0.035f), new Vector3(0.5f, 0.04f, 0.05f));
            Shape("D_Exit", maze, new Vector3(-0.35f, -0.25f, 0.012f), new Vector3(0.1f, 0.1f, 0.005f));
            Part("D_Release", maze, new Vector3(0.25f, -0.4f, 0.02f), new Vector3(0.16f, 0.07f, 0.04f));

            // Sanctum vault (VesperVault.Awake): hinged hatch with six drums, up/down caps and CONFIRM.
            Transform hinge = Node("HatchPivot", vault, new Vector3(0.45f, 0f, 0.01f));
            Node("HatchRight", vault, new Vector3(-0.45f, 0f, 0.01f));
            Node("HatchOutward", vault, new Vector3(0.45f, 0f, 0.11f));
            Transform hatch = Node("MovingHatch", hinge, new Vector3(-0.45f, 0f, 0f));
            Node("DialAxisCenter", hatch, new Vector3(0f, 0f, 0.04f));
            Node("DialZeroNormal", hatch, new Vector3(0f, 0f, 0.14f));
            Node("DialOneNormal", hatch, new Vector3(0f, 0.1f, 0.04f));
            for (int i = 0; i < 6; i++)
            {
                float x = 0.25f - 0.1f * i;
                Shape("Dial_" + (i + 1), hatch, new Vector3(x, 0f, 0.04f), new Vector3(0.08f, 0.1f, 0.08f));
                Part("VaultUp_" + (i + 1), hatch, new Vector3(x, 0.12f, 0.02f), new Vector3(0.07f, 0.05f, 0.03f));
                Part("VaultDown_" + (i + 1), hatch, new Vector3(x, -0.12f, 0.02f), new Vector3(0.07f, 0.05f, 0.03f));
            }
            Part("VaultConfirm", hatch, new Vector3(0f, -0.3f, 0.02f), new Vector3(0.2f, 0.08f, 0.03f));
            // Capsule behind the hatch: the flow's win ending (Frame/Specimen capsule • lift out).
            Shape("Specimen capsule • lift out", frame, new Vector3(0f, -0.3f, 0f), new Vector3(0.1f, 0.2f, 0.1f));

            // Puzzle components on the root, where the flow's cube.GetComponent finds them; the orbit
            // after pressure and maze (its Awake reads both), the paper last so it finds the orbit's root.
            root.AddComponent<VesperCalculator>();
            root.AddComponent<VesperRouting>();
            root.AddComponent<VesperPressure>();
            root.AddComponent<VesperOptics>();
            root.AddComponent<VesperLabyrinth>();
            root.AddComponent<VesperVault>();
            root.AddComponent<VesperCubeOrbit>();
            paper.AddComponent<VesperWritingPaper>();
            return root;
        }

        // A part by name anywhere under the cube.
        public static Transform Find(GameObject cube, string name)
        {
            foreach (Transform t in cube.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        // A main camera distance units in front of a face, looking at it with the face's up.
        public static Camera FaceCamera(Transform face, float distance = 1.5f)
        {
            GameObject go = new GameObject("Main Camera");
            go.tag = "MainCamera";
            Camera camera = go.AddComponent<Camera>();
            go.transform.SetPositionAndRotation(face.position + face.forward * distance, Quaternion.LookRotation(-face.forward, face.up));
            return camera;
        }

        // Screen point of a part's centre (its collider or renderer bounds, else its pivot).
        public static Vector2 ScreenPoint(Camera camera, Transform part)
        {
            Collider collider = part.GetComponent<Collider>();
            Renderer renderer = part.GetComponent<Renderer>();
            Vector3 world = collider != null ? collider.bounds.center : renderer != null ? renderer.bounds.center : part.position;
            return camera.WorldToScreenPoint(world);
        }

        public static Transform Node(string name, Transform parent, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        public static GameObject Shape(string name, Transform parent, Vector3 localPosition, Vector3 size)
        {
            GameObject go = Node(name, parent, localPosition).gameObject;
            go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size);
            go.AddComponent<MeshRenderer>().sharedMaterial = NewMaterial();
            return go;
        }

        public static GameObject Part(string name, Transform parent, Vector3 localPosition, Vector3 size)
        {
            GameObject go = Shape(name, parent, localPosition, size);
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        public static Material NewMaterial()
        {
            return new Material(Shader.Find("Universal Render Pipeline/Lit"));
        }

        // A box centred on its pivot: 24 vertices, four per side, wound so each side faces outward.
        public static Mesh BoxMesh(Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            Vector3[] us = { Vector3.up, Vector3.forward, Vector3.forward, Vector3.right, Vector3.right, Vector3.up };
            Vector3[] vs = { Vector3.forward, Vector3.up, Vector3.right, Vector3.forward, Vector3.up, Vector3.right };
            Vector3[] vertices = new Vector3[24];
            Vector2[] uv = new Vector2[24];
            int[] triangles = new int[36];
            for (int side = 0; side < 6; side++)
            {
                int v = side * 4;
                for (int corner = 0; corner < 4; corner++)
                {
                    float a = (corner & 1) == 0 ? -1f : 1f, b = (corner & 2) == 0 ? -1f : 1f;
                    vertices[v + corner] = Vector3.Scale(normals[side] + us[side] * a + vs[side] * b, h);
                    uv[v + corner] = new Vector2((a + 1f) * 0.5f, (b + 1f) * 0.5f);
                }
                int t = side * 6;
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v + 2; triangles[t + 4] = v + 1; triangles[t + 5] = v + 3;
            }
            Mesh mesh = new Mesh { name = "Box" };
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // A single-sided sheet facing local +z, UV 0..1, flex weight in red: top edge pinned (0), bottom free (1).
        public static Mesh PaperMesh(float width, float height)
        {
            float x = width * 0.5f, y = height * 0.5f;
            Mesh mesh = new Mesh { name = "Paper" };
            mesh.vertices = new[] { new Vector3(-x, -y, 0f), new Vector3(x, -y, 0f), new Vector3(-x, y, 0f), new Vector3(x, y, 0f) };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            mesh.colors = new[] { Color.white, Color.white, Color.black, Color.black };
            mesh.triangles = new[] { 0, 1, 2, 2, 1, 3 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        static Transform Face(string name, Transform pipCube, Vector3 outward, Vector3 up)
        {
            Transform face = Node(name, pipCube, outward * 0.5f);
            face.localRotation = Quaternion.LookRotation(outward, up);
            return face;
        }

        // Places a part held elsewhere in the hierarchy at a point of a face, facing with it.
        static Transform OnFace(GameObject part, Transform face, Vector3 faceLocalPosition)
        {
            return OnFace(part.transform, face, faceLocalPosition);
        }

        static Transform OnFace(Transform part, Transform face, Vector3 faceLocalPosition)
        {
            part.SetPositionAndRotation(face.TransformPoint(faceLocalPosition), face.rotation);
            return part;
        }
    }
}
