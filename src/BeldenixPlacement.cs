using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Beldenix
{
    /// <summary>
    /// The component a game puts on a 3D object (with a Renderer and a Collider) or on a RawImage of
    /// a canvas to show ads of one format. It registers with the SDK, takes its content from the ad
    /// content pool or creates its own, shows the content's texture and forwards taps to it.
    /// </summary>
    public class BeldenixPlacement : MonoBehaviour
    {
        /// <summary>
        /// Every enabled placement; F296 asks the pool to assign contents again.
        /// </summary>
        internal static List<BeldenixPlacement> F293 = new List<BeldenixPlacement>();
        internal static bool F296;

        public BeldenixAdFormat adFormat;
        public int adChannelNumber;
        public bool UseAdContentPool;
        public bool clickInteraction = true;
        public bool isRecyclable;
        public float meshBendAmount;
        public Axis meshBendAxis = Axis.Y;
        public Curvature meshBendDirection = Curvature.CONCAVE;

        internal string F272;
        // The content shown: the pool's main or override content, or the placement's own.
        internal T3c8711f_3 F280;
        // Registered with the running SDK.
        internal bool F282;
        internal Texture F292;
        internal T3c8711f_3 F294;
        internal T3c8711f_3 F295;

        internal bool exists;
        internal bool literallyIgnore;
        internal RawImage rawImage;
        internal float[][] pointsVisibility;
        internal int measurementIndex;
        internal bool pointsComputed;
        internal float progress;

        private T3c8711f_3 ownContent;
        private bool renderable;

        public event Action<BeldenixPlacement, bool> RenderChangeEvent;
        public event Action<BeldenixPlacement> ContentLoadedEvent;

        internal T3c8711f_3 placementContainer => F280;

        private void Awake()
        {
            F272 = gameObject.name + "#" + GetInstanceID();
            rawImage = GetComponent<RawImage>();
        }

        /// <summary>
        /// A bend amount above 0 replaces the mesh by a bent grid.
        /// </summary>
        protected virtual void Start()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (meshBendAmount > 0f && filter != null)
            {
                filter.mesh = SdkUtils.BendMesh(SdkUtils.CreateMesh(8, 0f, meshBendAxis, meshBendDirection), meshBendAmount, meshBendAxis, meshBendDirection, 0f, 8);
            }
        }

        private void OnEnable()
        {
            exists = true;
            F293.Add(this);
            F296 = true;
        }

        private void OnDisable()
        {
            F293.Remove(this);
            F296 = true;
            Unregister();
        }

        private void OnDestroy()
        {
            exists = false;
        }

        /// <summary>
        /// Announces the placement to the running SDK. A placement outside the pool gets its own
        /// content; a screen-space canvas is registered for taps.
        /// </summary>
        internal void Register()
        {
            if (F282 || adFormat == null)
            {
                return;
            }

            F282 = true;
            F296 = true;
            renderable = false;
            if (!IsPooled())
            {
                ownContent = BeldenixSDK.P26.M110(this, F272, adFormat.GetId(), adChannelNumber, false);
            }
            if (IsScreenSpaceCanvas())
            {
                BeldenixSDK.Instance.GetComponent<BeldenixInputManager>().RegisterCanvasForRaycast(GetComponentInParent<Canvas>());
            }
            BeldenixSDK.api.Add(this);
            M312();
        }

        internal void Unregister()
        {
            if (!F282)
            {
                return;
            }

            F282 = false;
            F296 = true;
            BeldenixSDK.api.Remove(this);
            F294 = null;
            F295 = null;
            M313();
            if (ownContent != null)
            {
                BeldenixSDK.P26.M109(ownContent);
                ownContent = null;
            }
        }

        private bool IsPooled()
        {
            return adFormat != null && !adFormat.IsAudio() &&
                ((UseAdContentPool && BeldenixSDK.F384 != OverrideMode.None) || BeldenixSDK.F384 == OverrideMode.Force);
        }

        /// <summary>
        /// A placement enabled while the SDK runs registers on its first Update, once its fields
        /// are set.
        /// </summary>
        private void Update()
        {
            if (!F282 && BeldenixSDK.IsInitialized)
            {
                Register();
            }
            if (!F282)
            {
                return;
            }

            M312();
            ShowTexture();

            bool canRender = M334();
            if (canRender != renderable)
            {
                renderable = canRender;
                RenderChangeEvent?.Invoke(this, canRender);
            }
        }

        /// <summary>
        /// Eligible for the pool: registered, enabled and with a format.
        /// </summary>
        internal bool M306()
        {
            return F282 && isActiveAndEnabled && adFormat != null;
        }

        /// <summary>
        /// Resolves the content to show now.
        /// </summary>
        internal void M312()
        {
            T3c8711f_3 content = IsPooled() ? BeldenixSDK.P26.pool.GetEffectiveAdContent(this) : ownContent;
            if (content != F280)
            {
                SetContent(content);
            }
        }

        /// <summary>
        /// Stops showing the current content.
        /// </summary>
        internal void M313()
        {
            SetContent(null);
            ShowTexture();
        }

        private void SetContent(T3c8711f_3 content)
        {
            if (F280 != null)
            {
                F280.F50.Remove(this);
            }
            F280 = content;
            if (content != null)
            {
                content.F50.Add(this);
                if (content.P5)
                {
                    BeldenixSDK.Placements.OnPlacementLoaded(this);
                }
            }
        }

        internal void OnContentLoaded()
        {
            ContentLoadedEvent?.Invoke(this);
        }

        internal bool M334()
        {
            return rawImage != null || GetComponent<Renderer>() != null;
        }

        /// <summary>
        /// Puts the texture to show (the visibility background while it is set) on the RawImage or
        /// the renderer's material.
        /// </summary>
        internal void ShowTexture()
        {
            Texture texture = BeldenixContentManager.visibilityBackground;
            if (texture == null && F280 != null)
            {
                texture = F280.shownTexture;
            }
            if (texture == F292)
            {
                return;
            }

            F292 = texture;
            if (rawImage != null)
            {
                rawImage.texture = texture;
            }
            else if (GetComponent<Renderer>() != null)
            {
                GetComponent<Renderer>().material.mainTexture = texture;
            }
        }

        internal void M344(float progress)
        {
            this.progress = progress;
        }

        internal bool IsCanvasPlacement()
        {
            return rawImage != null;
        }

        internal bool IsScreenSpaceCanvas()
        {
            Canvas canvas = rawImage != null ? GetComponentInParent<Canvas>() : null;
            return canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay;
        }

        /// <summary>
        /// Average of the two last measurements of a sample point: 0 when both saw the placement,
        /// 1 when neither did.
        /// </summary>
        internal float GetPointInvVisibility(int index)
        {
            float sum = 0f;
            foreach (float[] measurement in pointsVisibility)
            {
                sum += measurement[index];
            }
            return sum / pointsVisibility.Length;
        }

        /// <summary>
        /// A tap on the placement: the content handles it, then the clicked tracking and events
        /// follow.
        /// </summary>
        internal void Interact(Vector2 pixelCoordinate)
        {
            T3c8711f_3 content = F280;
            if (content == null || !content.P5)
            {
                return;
            }

            content.Interact(this, pixelCoordinate);
            if (content.CanFireTrackingClickedUrlsOnClick())
            {
                BeldenixSDK.P26.M133(content);
            }
            BeldenixSDK.P26.OnPlacementClicked(this);
        }

        /// <summary>
        /// Converts a world hit point on the quad into pixels of the shown ad, origin top left.
        /// </summary>
        internal Vector2 CalculatePixelCoordinates(Vector3 hitPoint)
        {
            Vector3 local = transform.InverseTransformPoint(hitPoint);
            float width = F292 != null ? F292.width : adFormat.GetWidth();
            float height = F292 != null ? F292.height : adFormat.GetHeight();
            return new Vector2((local.x + 0.5f) * width, (0.5f - local.y) * height);
        }
    }
}
