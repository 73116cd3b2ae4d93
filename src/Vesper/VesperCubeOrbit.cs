/*
 * Turns the cube from right-mouse drags and zooms the view camera with the scroll wheel. Drags
 * build up a goal rotation, and FixedUpdate turns a kinematic Rigidbody toward it at a capped
 * rate. Releasing the right button snaps the goal so the puzzle face closest to the viewer squares
 * up to it. SetExternalRotationControl hands the rotation to ApplyExternalRotation, and mouse
 * handling stands aside until it is switched back. Input is dropped while the left button is held,
 * the maze runs, pressure is dragging or the paper is being written on.
 */
using UnityEngine;
namespace Vesper
{
    [DisallowMultipleComponent]
    public sealed class VesperCubeOrbit : MonoBehaviour
    {
        /// <summary>
        /// The scroll reading is divided by 120, so one wheel notch counts as 1.
        /// </summary>
        const float DragThresholdPixels=6, MazeMaximumDegreesPerSecond=240, MazeRotationSmoothTime=0.065f, ScrollUnitsPerNotch=120;
        /// <summary>
        /// Zoom limits are multiplied by the cube's lossy scale, so they track its size.
        /// </summary>
        const float ZoomSensitivity=0.12f, MinimumZoomInput=0.001f, MinimumScale=0.001f, MinimumOrthographicSize=0.33f, MaximumOrthographicSize=2.1f, MinimumCameraDistance=1.03f, MaximumCameraDistance=4f;
        public Camera viewCamera; public float degreesPerPixel=0.25f;[Min(1)] public float maximumDegreesPerSecond=270;
        public bool mouseControl=true;
        /// <summary>
        /// goal is the rotation being turned toward. pressed and dragging track the right button,
        /// and start and last are its positions.
        /// </summary>
        Rigidbody body;VesperPressure pressure;VesperLabyrinth maze;VesperWritingPaper writingPaper;Quaternion goal;bool pressed,dragging,externalRotationControl;Vector2 start,last;
        public Quaternion TargetRotation=>goal;
        void Awake()
        {
            body=GetComponent<Rigidbody>();if(body==null)body=gameObject.AddComponent<Rigidbody>();
            // Kinematic and gravity-free so only MoveRotation turns it. Interpolation smooths
            // those fixed-step moves. The goal starts at the current rotation.
            body.isKinematic=true;body.useGravity=false;body.interpolation=RigidbodyInterpolation.Interpolate;body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;goal=body.rotation;
            pressure=GetComponent<VesperPressure>();maze=GetComponent<VesperLabyrinth>();
        }
        /// <summary>
        /// Makes sure the first child mesh named PAPER carries a VesperWritingPaper, which
        /// LateUpdate checks for writing.
        /// </summary>
        void Start()
        {
            foreach(var component in GetComponentsInChildren<MeshFilter>(true))
            {
                if(component.name!="PAPER")continue;
                writingPaper=component.GetComponent<VesperWritingPaper>();
                if(writingPaper)break;
                writingPaper=component.gameObject.AddComponent<VesperWritingPaper>();
                break;
            }
        }
        public void Rotate(Vector2 delta,Camera camera)
        {
            if(camera==null)
                return;
            // Both turns use the camera's axes and are applied on top of the goal. For example, a
            // 20 px drag right at 0.25 °/px turns −5° around the camera's up.
            goal=Quaternion.AngleAxis(-delta.x*degreesPerPixel,camera.transform.up)*Quaternion.AngleAxis(delta.y*degreesPerPixel,camera.transform.right)*goal;
        }
        public void SetTargetRotation(Quaternion rotation)
        {
            goal=rotation;
        }
        public void SoftLockNearestFace(Camera camera)
        {
            // Skipped while the maze is released and unsolved.
            if(camera==null||(maze!=null&&maze.IsReleased&&!maze.IsSolved))return;
            Transform cube=transform.Find("PipCube");
            if(cube==null)return;

            Transform nearest=null;
            float bestAlignment=float.NegativeInfinity;
            Quaternion inverseCubeRotation=Quaternion.Inverse(transform.rotation);
            Vector3 viewerNormal=-camera.transform.forward;
            foreach(Transform child in cube)
            {
                if(!(child.name=="VesperCalculator"||child.name=="PuzzleA"||child.name=="RegulatorAssembly"||child.name=="OpticalAssembly"||child.name=="MazeAssembly"||child.name=="VaultAssembly"))continue;
                // Predicts the face's forward under the goal rather than the current rotation, by
                // undoing the current rotation and then applying the goal.
                Vector3 worldNormal=goal*(inverseCubeRotation*child.forward);
                float alignment=Vector3.Dot(worldNormal,viewerNormal);
                if(alignment>bestAlignment){bestAlignment=alignment;nearest=child;}
            }
            if(nearest==null)return;

            Quaternion localNearestRotation=inverseCubeRotation*nearest.rotation;
            // Picks the goal that puts the chosen face's forward on the viewer's normal with the
            // camera's up on top.
            goal=Quaternion.LookRotation(viewerNormal,camera.transform.up)*Quaternion.Inverse(localNearestRotation);
        }

        public void SetExternalRotationControl(bool active)
        {
            externalRotationControl=active;
            CancelPointer();
            // Interpolation is turned off whenever mouse-driven FixedUpdate moves are not in use.
            body.interpolation=active||!mouseControl?RigidbodyInterpolation.None:RigidbodyInterpolation.Interpolate;
        }

        public void ApplyExternalRotation(float deltaTime)
        {
            if(!externalRotationControl||deltaTime<=0)return;
            bool mazeSimulationRunning=maze!=null&&maze.IsReleased&&!maze.IsSolved&&!maze.IsSimulationPaused;
            float limit=mazeSimulationRunning?Mathf.Min(MazeMaximumDegreesPerSecond,maximumDegreesPerSecond):maximumDegreesPerSecond;
            // While the maze runs, the target first closes part of the gap by an exponential
            // slerp. At 0.016 s that is about 22% of the gap, and the turn is also capped at 240
            // °/s or less.
            Quaternion desiredRotation=mazeSimulationRunning?Quaternion.Slerp(transform.rotation,goal,1-Mathf.Exp(-deltaTime/MazeRotationSmoothTime)):goal;
            Quaternion next=Quaternion.RotateTowards(transform.rotation,desiredRotation,limit*deltaTime);
            body.rotation=next;
            // Both body and transform are set so the new rotation applies at once.
            transform.rotation=next;
        }
        /// <summary>
        /// Resetting the goal to the current rotation makes the cube stop where it is.
        /// </summary>
        public void CancelPointer(){pressed=dragging=false;start=last=Vector2.zero;goal=transform.rotation;}
        void PlaySwipeAudio()
        {
            CysaVik.WorkshopAudioManager.Instance?.PlayOneShot(CysaVik.WorkshopAudioCue.CubeFaceTurn);
        }
        void LateUpdate()
        {
            if(!mouseControl||externalRotationControl)return;
            Camera camera=viewCamera!=null?viewCamera:Camera.main;if(camera==null){CancelPointer();return;}
            var mouse=UnityEngine.InputSystem.Mouse.current;if(mouse==null){CancelPointer();return;}
            Vector2 p=mouse.position.ReadValue();bool nowPressed=mouse.rightButton.wasPressedThisFrame,nowReleased=mouse.rightButton.wasReleasedThisFrame,held=mouse.rightButton.isPressed,leftHeld=mouse.leftButton.isPressed;float zoomInput=mouse.scroll.ReadValue().y/ScrollUnitsPerNotch;
            if(leftHeld||(maze!=null&&maze.IsReleased&&!maze.IsSolved)||(pressure!=null&&pressure.IsDragging)||(writingPaper!=null&&writingPaper.IsWriting)){CancelPointer();return;}
            if(nowPressed){pressed=true;dragging=false;start=last=p;goal=transform.rotation;}
            // Within 6 px a right press stays a click; after that, rotation follows. The swipe cue
            // plays once, when the drag starts.
            if(pressed&&!dragging){var travel=p-start;if(travel.sqrMagnitude>=DragThresholdPixels*DragThresholdPixels){dragging=true;PlaySwipeAudio();}}
            // Turns by this frame's pointer movement. last is updated every frame, even before a
            // drag starts.
            if(pressed&&dragging)Rotate(p-last,camera);last=p;
            // Any release after a press, whether a click or a drag, snaps to the nearest face. If
            // the button is up but no release event arrived, the press is cancelled.
            if(nowReleased){bool wasClick=pressed;pressed=dragging=false;if(wasClick)SoftLockNearestFace(camera);}else if(pressed&&!held)CancelPointer();
            if(Mathf.Abs(zoomInput)<=MinimumZoomInput)return;
            float scale=Mathf.Max(MinimumScale,transform.lossyScale.x);
            if(camera.orthographic)
            {
                // One notch forward multiplies the size by exp(−0.12) ≈ 0.887, clamped to 0.33–2.1
                // times the scale.
                camera.orthographicSize=Mathf.Clamp(camera.orthographicSize*Mathf.Exp(-zoomInput*ZoomSensitivity),MinimumOrthographicSize*scale,MaximumOrthographicSize*scale);
                return;
            }
            Vector3 offset=camera.transform.position-transform.position;
            // Moves the camera along its line to the cube by the same factor, clamped to 1.03–4
            // times the scale.
            float distance=Mathf.Clamp(offset.magnitude*Mathf.Exp(-zoomInput*ZoomSensitivity),MinimumCameraDistance*scale,MaximumCameraDistance*scale);
            camera.transform.position=transform.position+offset.normalized*distance;
        }
        void FixedUpdate()
        {
            if(externalRotationControl)return;
            if((maze!=null&&maze.IsReleased&&!maze.IsSolved))return;
            // At 270 °/s with a 0.02 s step the body turns at most 5.4° per step.
            if(mouseControl)body.MoveRotation(Quaternion.RotateTowards(body.rotation,goal,maximumDegreesPerSecond*Time.fixedDeltaTime));
        }
        /// <summary>
        /// Disabling, losing focus or pausing drops the press so a missed release cannot leave a
        /// drag running.
        /// </summary>
        void OnDisable() { CancelPointer(); }
        void OnApplicationFocus(bool hasFocus) { if(!hasFocus)CancelPointer(); }
        void OnApplicationPause(bool paused) { if(paused)CancelPointer(); }
    }
}
