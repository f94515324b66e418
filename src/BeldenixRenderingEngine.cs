using System;
using Beldenix.Extensions;
using UnityEngine;
using UnityEngine.Rendering;

namespace Beldenix
{
    /// <summary>
    /// Follows the chosen main camera with a hidden, disabled helper camera parented to it. It
    /// renders that helper camera on request and reports one visibility score per point through
    /// ReceiveComputePointsVisibilityEvent. Scores run from 0 to 1, and every point gets 0 when the
    /// compute path is unavailable or the readback fails.
    /// </summary>
    internal class BeldenixRenderingEngine : MonoBehaviour
    {
        /// <summary>
        /// Length in pixels of the helper camera's shorter side. The longer side is scaled by the
        /// tracked camera's aspect ratio in SyncCameraSettings.
        /// </summary>
        private static float visibilityResolution = 96.0f;
        private Camera trackedCamera; //The camera we are tracking 
        private Camera visibilityCamera; //The camera we attach to main camera
        private Material visibilityMaterial;

        private ComputeShader visibilityComputeShader;
        private bool useFallback = false;
        // desc buffers on GPU
        private ComputeBuffer inputBuffer;
        private ComputeBuffer outputBuffer;

        private float nextUpdateTime = 0.0f;
        /// <summary>
        /// Seconds between camera searches and settings syncs. They are measured in unscaled time,
        /// so setting timeScale to zero does not stop tracking.
        /// </summary>
        private float updateInterval = 0.5f;
        private bool computeRequested = false;
        /// <summary>
        /// Current clear color as RGB in 0..1. It starts all zero, so the first toggle gives
        /// (1,0,1). ReadVisibilityResults compares each sampled pixel against this color.
        /// </summary>
        private float[] backgroundColor = new float[3];

        public event Action<float[]> ReceiveComputePointsVisibilityEvent;

        private void Awake()
        {
            visibilityMaterial = new Material(Shader.Find("Beldenix/VisibilityShader"));

            if (!BeldenixSDK.DisableComputeShaderVisibility)
            {
                // Load visibility compute shader
                visibilityComputeShader = Resources.Load<ComputeShader>("ComputeShaders/BeldenixColorVisibilityComputeShader");

                // check if shader loaded and matching C# implementation
                int kernelIndex = -1;
                try
                {
                    string kernelName = "CheckVisibility";
                    if (visibilityComputeShader.HasKernel(kernelName))
                    {
                        kernelIndex = visibilityComputeShader.FindKernel(kernelName);
                    }
                }
                catch (Exception)
                {
                    kernelIndex = -1;
                }
                // Kernel index 0 is hard-coded in CreateCameraHack and in the SetBuffer calls of
                // ComputePointsVisibility. Any other index switches to the fallback, which reports zeros. That
                // includes -1, set when loading or the kernel lookup threw.
                if (kernelIndex != 0 /*Key value for CheckVisibility Kernel*/ && !useFallback)
                {
                    useFallback = true;
                    BeldenixDebug.LogWarning("Beldenix compute shader could not be loaded. Maybe it is incompatible with this device. Using fallback implementation instead.");
                }               
            }

            // The flag ensures the global callbacks are added once and lets OnDestroy remove
            // exactly what was added. When BeldenixRenderPipelineUtil.IsUsingCustomRenderPipeline() is true, nothing is registered and
            // RenderVisibilityCamera invokes CustomPipelineRenderRequested instead.
            if (!BeldenixRenderPipelineUtil.IsUsingCustomRenderPipeline() && !cameraCallbacksRegistered)
            {
                cameraCallbacksRegistered = true;
                Camera.onPreRender += OnCameraPreRender;
                Camera.onPostRender += OnCameraPostRender;
            }
        }

        internal Camera GetCamera()
        {
            return trackedCamera;
        }

        internal Camera GetVisibilityCamera()
        {
            return visibilityCamera;
        }
        internal Material GetVisibilityMaterial()
        {
            return visibilityMaterial;
        }

        /// <summary>
        /// Reports a pending request once and clears it. ReadVisibilityResults also clears the
        /// flag.
        /// </summary>
        internal bool ConsumeComputeRequest()
        {
            if (computeRequested)
            {
                computeRequested = false;
                return true;
            }
            return false;
        }

        internal ComputeShader GetVisibilityComputeShader()
        {
            return visibilityComputeShader;
        }

        private void Update()
        {
            // Runs every frame while no camera is tracked, so a newly enabled camera is picked up
            // without waiting a full interval.
            if (Time.unscaledTime >= nextUpdateTime || GetCamera() == null)
            {
                nextUpdateTime = Time.unscaledTime + updateInterval;

                UpdateTrackedCamera();
                SyncCameraSettings();
            }
        }

        private void UpdateTrackedCamera()
        {
            Camera mainCamera = FindMainCamera();

            // A null result clears trackedCamera but leaves the helper camera where it is.
            if (mainCamera != trackedCamera)
            {
                if (mainCamera != null && mainCamera.gameObject != null)
                {
                    BeldenixDebug.Log("Beldenix Main Camera Changed: " + mainCamera.gameObject.name);
                }
                trackedCamera = mainCamera;

                if (!BeldenixSDK.DisableComputeShaderVisibility)
                {
                    if (trackedCamera != null)
                    {
                        AttachVisibilityCamera();
                    }
                }
            }
        }

        private void AttachVisibilityCamera()
        {
            if (visibilityCamera == null)
            {
                CreateCameraHack();
            }

            // Parenting makes the helper follow the tracked camera. SyncCameraSettings zeroes its
            // local transform so the two coincide.
            visibilityCamera.transform.parent = trackedCamera.transform;
        }

        private void CreateCameraHack()
        {
            const string cameraName = "BeldenixCamera";
            GameObject cameraObject = new GameObject(cameraName);
            cameraObject.hideFlags = HideFlags.HideInHierarchy;
            visibilityCamera = cameraObject.AddComponent<Camera>();

            // Renders into an intermediate texture, which the command buffer below binds as
            // "screen" through CurrentActive.
            visibilityCamera.forceIntoRenderTexture = true;
            // Disabled so Unity does not render it every frame. It renders only through explicit
            // calls.
            visibilityCamera.enabled = false;

            if (!BeldenixRenderPipelineUtil.IsUsingCustomRenderPipeline() && !useFallback)
            {
                CommandBuffer cmd = new CommandBuffer();
                // After transparent geometry is drawn, kernel 0 runs as a single thread group on
                // the current target. Its input and output buffers are bound later, at each ComputePointsVisibility
                // request.
                cmd.SetComputeTextureParam(visibilityComputeShader, 0, "screen", new RenderTargetIdentifier(BuiltinRenderTextureType.CurrentActive));
                cmd.DispatchCompute(visibilityComputeShader, 0, 1, 1, 1);
                visibilityCamera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, cmd);
            }
        }

        //Computes visibility of a given point, this computation is computationally intensive and must NOT be called every frame
        //Subscribe to the ReceiveComputePointsVisibilityEvent to receive the result
        public void ComputePointsVisibility(Vector3[] points)
        {
            // Must not run every frame, and callers must pass at least one point because Unity
            // rejects a ComputeBuffer with count zero. Points are projected with the small helper
            // camera, so the kernel gets coordinates in its pixel space.
            Vector2[] screenPoints = new Vector2[points.Length];

            int pointCount = points.Length;

            if (!useFallback)
            {
                computeRequested = true;
                visibilityComputeShader.SetInt("numberOfPoints", pointCount);
                visibilityComputeShader.SetInt("screenWidth", visibilityCamera.pixelWidth);
                visibilityComputeShader.SetInt("screenHeight", visibilityCamera.pixelHeight);
            }

            for (int i = 0; i < pointCount; i++)
            {
                screenPoints[i] = visibilityCamera.WorldToScreenPoint(points[i]);
            }

            // A set inputBuffer belongs to a request that was never rendered and read, so nothing
            // else releases its buffers.
            if (inputBuffer != null)
            {
                inputBuffer.Release();
                outputBuffer.Release();
            }
            // Strides match the kernel layout: two floats (screen x, y) in and three floats (RGB)
            // out per point. Two points give 16 bytes in and 24 bytes out.
            inputBuffer = new ComputeBuffer(pointCount, sizeof(float) * 2);
            inputBuffer.SetData(screenPoints);
            outputBuffer = new ComputeBuffer(pointCount, sizeof(float) * 3);
            // Zeroed so any slot the kernel does not write reads back as black.
            outputBuffer.SetData(new float[points.Length * 3]);

            if (!useFallback)
            {
                visibilityComputeShader.SetBuffer(0, "bufferInput", inputBuffer);
                visibilityComputeShader.SetBuffer(0, "bufferOutput", outputBuffer);
            }
            RenderVisibilityCamera();
        }

        //indirect rendering via camera
        private void RenderVisibilityCamera()
        {
            if (BeldenixRenderPipelineUtil.IsUsingCustomRenderPipeline())
            {
                if (CustomPipelineRenderRequested != null)
                {
                    CustomPipelineRenderRequested();
                }
            }
            else
            {
                //Render the visibility camera the next time the main camera is about to render.
                MainCameraPreRenderEventBuildIn += RenderAfterMainCameraPreRender;
            }
        }

        private void OnCameraPreRender(Camera camera)
        {
            if (camera == trackedCamera)
            {
                // Runs the handlers queued for the tracked camera's next render.
                // RenderAfterMainCameraPreRender removes itself, so each request renders once.
                Extensions.ActionExtensions.Notify(preRenderHandlers);
            }
            else if (camera == visibilityCamera)
            {
                OnVisibilityCameraPreRender();
            }
        }

        private void OnCameraPostRender(Camera camera)
        {
            if (camera == trackedCamera)
            {
                Extensions.ActionExtensions.Notify(postRenderHandlers);
            }
            else if (camera == visibilityCamera)
            {
                OnVisibilityCameraPostRender();
            }
        }

        private void RenderAfterMainCameraPreRender()
        {
            // Unsubscribes before rendering so a request renders the helper only once. Render()
            // itself fires OnVisibilityCameraPreRender and OnVisibilityCameraPostRender for the
            // helper.
            MainCameraPreRenderEventBuildIn -= RenderAfterMainCameraPreRender;
            visibilityCamera.Render();
        }

        private void ToggleBackgroundColor()
        {
            // Alternates between (1,0,1) and (0,1,0) on every helper render. A pixel that still
            // shows the current background scores as not visible.
            if (backgroundColor[0] == 0.0f)
            {
                backgroundColor[0] = 1.0f;
                backgroundColor[1] = 0.0f;
                backgroundColor[2] = 1.0f;
            }
            else
            {
                backgroundColor[0] = 0.0f;
                backgroundColor[1] = 1.0f;
                backgroundColor[2] = 0.0f;
            }
        }

        internal void OnCustomPipelinePreRender(Camera beldenixCamera)
        {
            if (beldenixCamera != null && beldenixCamera == GetCamera() /*We should not update renderSettings non-instantly or manipulate a camera we don't own*/ )
            {
                if (CustomPipelineBeforeRender != null)
                {
                    CustomPipelineBeforeRender();
                }

                ToggleBackgroundColor();
                BeldenixSDK.ContentManager.SetVisibilityBackground(SdkUtils.GetColorTexture(backgroundColor[0], backgroundColor[1], backgroundColor[2]), true);

                if (CustomPipelineRenderCamera != null)
                {
                    CustomPipelineRenderCamera(visibilityCamera);
                }
            }
        }

        internal void OnCustomPipelinePostRender(Camera beldenixCamera)
        {
            if (beldenixCamera != null && beldenixCamera == GetCamera() /*We should not update renderSettings non-instantly or manipulate a camera we don't own*/ )
            {
                CustomPipelineAfterRender();

                if(BeldenixSDK.VisibilityBackgroundResetMode == 1 || BeldenixSDK.VisibilityBackgroundResetMode == 2)
                {
                    BeldenixSDK.ContentManager.SetVisibilityBackground(null, true);
                }

                ReadVisibilityResults();   
            }
        }

        private void OnVisibilityCameraPreRender()
        {
            // Runs inside Render() before drawing, so the backgroundColor used by
            // ReadVisibilityResults matches this render.
            ToggleBackgroundColor();
            BeldenixSDK.ContentManager.SetVisibilityBackground(SdkUtils.GetColorTexture(backgroundColor[0], backgroundColor[1], backgroundColor[2]), true);
        }

        private void OnVisibilityCameraPostRender()
        {
            // Undoes the pre-render SetVisibilityBackground call before results are read.
            BeldenixSDK.ContentManager.SetVisibilityBackground(null, true);
            ReadVisibilityResults(); 
        }

        private void ReadVisibilityResults()
        {
            computeRequested = false;

            if (inputBuffer != null)
            {
                inputBuffer.Release();
                inputBuffer = null;
            }

            if (outputBuffer != null)
            {
                // Captured because a later ComputePointsVisibility call can replace outputBuffer before this readback
                // completes.
                ComputeBuffer requestedBuffer = outputBuffer;
                // Copied because a later helper render can toggle backgroundColor before this
                // readback completes.
                float[] requestedColor = (float[])backgroundColor.Clone();
                //Based on: https://docs.unity3d.com/ScriptReference/Rendering.AsyncGPUReadback.html
                if (!useFallback && SystemInfo.supportsAsyncGPUReadback)
                {
                    AsyncGPUReadback.Request(outputBuffer, request =>
                    {
                        //Request could fail if new request has been issued and all other pending requests have been cancelled. In that case we need to check if this
                        //request is still relevant by comparing the buffers identity.
                        bool isCurrentBuffer = requestedBuffer == outputBuffer;

                        // One score per point, while the readback holds three floats per point.
                        float[] results = new float[requestedBuffer.count];

                        try
                        {
                            var pointsVisibilityData = request.GetData<float>(0);

                            //Index in pointsVisibilityData float array
                            int dataIndex = 0;

                            float backgroundR = requestedColor[0];
                            float backgroundG = requestedColor[1];
                            float backgroundB = requestedColor[2];

                            float backgroundHue = SdkUtils.GetHue(backgroundR, backgroundG, backgroundB);

                            for (int i = 0; i < results.Length; i++)
                            {
                                float r = pointsVisibilityData[dataIndex];
                                float g = pointsVisibilityData[dataIndex + 1];
                                float b = pointsVisibilityData[dataIndex + 2];

                                float hue = SdkUtils.GetHue(r, g, b);
                                // Mean absolute channel difference in 0..1. Differences up to 0.15
                                // map to 0, and 0.55 or more map to 1. Pixel (0,0,0) against
                                // (1,0,1) gives 0.667, then (0.667 - 0.15) * 2.5 = 1.29, clamped
                                // to 1. Pixel (0.9,0.1,0.9) gives 0.1, which maps to 0.
                                float colorDifference = (Mathf.Abs(r - backgroundR) + Mathf.Abs(g - backgroundG) + Mathf.Abs(b - backgroundB)) / 3.0f;
                                colorDifference = Mathf.Min(1.0f, Mathf.Max(0.0f, colorDifference - 0.15f) * 2.5f);

                                // Hues are compared in degrees on a 360 circle, so the shorter way
                                // round is used. With hue 350 and background 10, hue becomes -10,
                                // the distance is 20, and 20 / 90 = 0.22.
                                float hueDifference = hue - backgroundHue;
                                if (hueDifference > 180)
                                {
                                    hue -= 360;
                                }
                                else if (hueDifference < -180)
                                {
                                    hue += 360;
                                }
                                // A hue distance of 90 degrees or more counts as fully different.
                                hueDifference = Mathf.Max(0.0f, Mathf.Min(1.0f, Mathf.Abs(hue - backgroundHue) / 90));

                                float visibility = colorDifference;

                                // Only when the hues are within 22.5 degrees (0.25 * 90) is the
                                // score averaged with the hue term. Otherwise color distance alone
                                // decides.
                                if (hueDifference < 0.25f)
                                {
                                    visibility = (hueDifference + colorDifference) * 0.5f;
                                }

                                results[i] = visibility;
                                dataIndex += 3; //Rgb uses 3 floats so add 3 in each iteration.
                            }

                            Extensions.ActionExtensions.Notify<float[]>(ReceiveComputePointsVisibilityEvent, results);
                            requestedBuffer.Release();
                            // Clears outputBuffer only if no newer request has replaced it, so a
                            // late callback never drops a pending request's buffer.
                            if (isCurrentBuffer)
                            {
                                outputBuffer = null;
                            }
                        }
                        catch (InvalidOperationException) //Catch GetData fail and use zero values instead.
                        {
                            for (int i = 0; i < results.Length; i++)
                            {
                                results[i] = 0.0f;
                            }
                            Extensions.ActionExtensions.Notify<float[]>(ReceiveComputePointsVisibilityEvent, results);
                            requestedBuffer.Release();
                            if (isCurrentBuffer)
                            {
                                outputBuffer = null;
                            }
                        }
                    });
                }
                else
                {
                    //Without the compute shader or async readback, report zero visibility for every point
                    float[] results = new float[outputBuffer.count];
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i] = 0;
                    }

                    Extensions.ActionExtensions.Notify<float[]>(ReceiveComputePointsVisibilityEvent, results);
                    requestedBuffer.Release();
                    outputBuffer = null;
                }
            }
            else
            {
                // outputBuffer is null once results are delivered, so a helper render without a
                // preceding ComputePointsVisibility ends here.
                BeldenixDebug.LogError("BeldenixVisibilityCamera was not programmatically rendered");
            }
        }

        /// <summary>
        /// matches the Camera values to our main camera's
        /// </summary>
        private void SyncCameraSettings()
        {
            if (trackedCamera == null || visibilityCamera == null)
            {
                return;
            }

            // A zero local transform under the tracked camera puts the helper at the same position
            // and rotation.
            visibilityCamera.transform.localRotation = Quaternion.identity;
            visibilityCamera.transform.localScale = Vector3.one;
            visibilityCamera.transform.localPosition = Vector3.zero;
            visibilityCamera.clearFlags = trackedCamera.clearFlags;
            visibilityCamera.orthographic = trackedCamera.orthographic;
            visibilityCamera.orthographicSize = trackedCamera.orthographicSize;

            // Guards the divisions below. For 1920x1080, targetWidth = 96 * 1920 / 1080 = 170.7
            // and targetHeight = 96. Both rect factors become 0.089, so the helper renders about
            // 171x96 pixels with the same aspect ratio, anchored at the tracked rect's origin.
            if (trackedCamera.pixelHeight > 0 && trackedCamera.pixelWidth > 0)
            {
                float targetWidth = visibilityResolution;
                float targetHeight = visibilityResolution;
                if (trackedCamera.pixelWidth > trackedCamera.pixelHeight)
                    targetWidth = visibilityResolution * trackedCamera.pixelWidth / trackedCamera.pixelHeight;
                else
                    targetHeight = visibilityResolution * trackedCamera.pixelHeight / trackedCamera.pixelWidth;

                visibilityCamera.rect = new Rect(trackedCamera.rect.x, trackedCamera.rect.y, trackedCamera.rect.width * targetWidth / trackedCamera.pixelWidth, trackedCamera.rect.height * targetHeight / trackedCamera.pixelHeight);
            }
            else
            {
                visibilityCamera.rect = trackedCamera.rect;
            }

            visibilityCamera.cullingMask = trackedCamera.cullingMask;
            // The command buffer is attached at CameraEvent.AfterForwardAlpha, which only runs on
            // the forward path.
            visibilityCamera.renderingPath = RenderingPath.Forward;
            if(!BeldenixRenderPipelineUtil.IsUsingUniversalRenderPipeline())
            {
                visibilityCamera.stereoTargetEye = StereoTargetEyeMask.None;
            }
            visibilityCamera.fieldOfView = trackedCamera.fieldOfView;
            visibilityCamera.farClipPlane = trackedCamera.farClipPlane;
            visibilityCamera.nearClipPlane = trackedCamera.nearClipPlane;
            visibilityCamera.allowHDR = false;
            visibilityCamera.useOcclusionCulling = trackedCamera.useOcclusionCulling;
            visibilityCamera.allowMSAA = false;
            // Recomputes the aspect from the rect set above.
            visibilityCamera.ResetAspect();
        }

        /// <summary>
        /// Look for a Beldenix camera
        /// Otherwise, default to an active camera named "Main Camera"
        /// If still unsuccessful, default to the active camera with the highest depth
        /// </summary>
        private Camera FindMainCamera()
        {
            // A name match wins immediately. Otherwise the usable camera with the highest depth is
            // chosen. Cameras that render into a target texture are skipped, while MainCamera only has
            // to be active.
            if (BeldenixSDK.MainCamera != null && IsCameraActive(BeldenixSDK.MainCamera))
            {
                return BeldenixSDK.MainCamera;
            }

            Camera foundCamera = null;
            foreach (Camera camera in Camera.allCameras)
            {
                if (IsCameraUsable(camera))
                {
                    if (camera.gameObject != null && camera.gameObject.name == "Main Camera")
                    {
                        foundCamera = camera;
                        break;
                    }
                    // cache this camera reference in case we find nothing else
                    if (foundCamera == null || camera.depth > foundCamera.depth)
                    {
                        foundCamera = camera;
                    }
                }
            }

            return foundCamera;
        }

        private bool IsCameraActive(Camera camera)
        {
            // isActiveAndEnabled also requires the GameObject to be active in the hierarchy.
            return camera.enabled && camera.isActiveAndEnabled;
        }

        private bool IsCameraUsable(Camera camera)
        {
            return camera.enabled && camera.isActiveAndEnabled && camera.targetTexture == null;
        }

        /// <summary>
        /// Removing the global callbacks stops Unity from calling into this destroyed component.
        /// </summary>
        protected void OnDestroy()
        {
            if (visibilityCamera != null)
            {
                Destroy(visibilityCamera.gameObject);
                visibilityCamera = null;
            }

            if (visibilityMaterial != null)
            {
                Destroy(visibilityMaterial);
                visibilityMaterial = null;
            }
            if (cameraCallbacksRegistered)
            {
                cameraCallbacksRegistered = false;
                Camera.onPreRender -= OnCameraPreRender;
                Camera.onPostRender -= OnCameraPostRender;
            }

            if (inputBuffer != null)
            {
                inputBuffer.Release();
            }
            if (outputBuffer != null)
            {
                outputBuffer.Release();
            }
        }

        /// <summary>
        /// Static hooks, shared by every instance of this component.
        /// </summary>
        internal static Action CustomPipelineRenderRequested;
        internal static Action CustomPipelineBeforeRender;
        internal static Action CustomPipelineAfterRender;
        internal static Action<Camera> CustomPipelineRenderCamera;

        private bool cameraCallbacksRegistered = false;
        private Action preRenderHandlers;
        private Action postRenderHandlers;

        /// <summary>
        /// Backed by plain delegate fields so OnCameraPreRender and OnCameraPostRender can pass the
        /// handlers to ActionExtensions.Notify.
        /// </summary>
        private event Action MainCameraPreRenderEventBuildIn
        {
            add => preRenderHandlers += value;
            remove => preRenderHandlers -= value;
        }

        private event Action MainCameraPostRenderEventBuildIn
        {
            add => postRenderHandlers += value;
            remove => postRenderHandlers -= value;
        }

    }
}
