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
        /// Every enabled placement; PoolSyncNeeded asks the pool to assign contents again.
        /// </summary>
        internal static List<BeldenixPlacement> EnabledPlacements = new List<BeldenixPlacement>();
        internal static bool PoolSyncNeeded;

        public BeldenixAdFormat adFormat;
        public int adChannelNumber;
        public bool UseAdContentPool;
        public bool clickInteraction = true;
        public bool isRecyclable;
        public float meshBendAmount;
        public Axis meshBendAxis = Axis.Y;
        public Curvature meshBendDirection = Curvature.CONCAVE;

        internal string internalId;
        // The content shown: the pool's main or override content, or the placement's own.
        internal BeldenixAdContent currentContent;
        // Registered with the running SDK.
        internal bool registered;
        internal Texture displayedTexture;
        internal BeldenixAdContent mainAdContent;
        internal BeldenixAdContent overrideAdContent;

        internal bool exists;
        internal bool literallyIgnore;
        internal RawImage rawImage;
        internal float[][] pointsVisibility;
        internal int measurementIndex;
        internal bool pointsComputed;
        internal float progress;

        private BeldenixAdContent ownContent;
        private bool renderable;

        public event Action<BeldenixPlacement, bool> RenderChangeEvent;
        public event Action<BeldenixPlacement> ContentLoadedEvent;

        internal BeldenixAdContent placementContainer => currentContent;

        private void Awake()
        {
            internalId = gameObject.name + "#" + GetInstanceID();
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
            EnabledPlacements.Add(this);
            PoolSyncNeeded = true;
        }

        private void OnDisable()
        {
            EnabledPlacements.Remove(this);
            PoolSyncNeeded = true;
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
            if (registered || adFormat == null)
            {
                return;
            }

            registered = true;
            PoolSyncNeeded = true;
            renderable = false;
            if (!IsPooled())
            {
                ownContent = BeldenixSDK.ContentManager.CreateContent(this, internalId, adFormat.GetId(), adChannelNumber, false);
            }
            if (IsScreenSpaceCanvas())
            {
                BeldenixSDK.Instance.GetComponent<BeldenixInputManager>().RegisterCanvasForRaycast(GetComponentInParent<Canvas>());
            }
            BeldenixSDK.placementManager.Add(this);
            RefreshContent();
        }

        internal void Unregister()
        {
            if (!registered)
            {
                return;
            }

            registered = false;
            PoolSyncNeeded = true;
            BeldenixSDK.placementManager.Remove(this);
            mainAdContent = null;
            overrideAdContent = null;
            ClearContent();
            if (ownContent != null)
            {
                BeldenixSDK.ContentManager.RemoveContent(ownContent);
                ownContent = null;
            }
        }

        private bool IsPooled()
        {
            return adFormat != null && !adFormat.IsAudio() &&
                ((UseAdContentPool && BeldenixSDK.AdContentPoolMode != OverrideMode.None) || BeldenixSDK.AdContentPoolMode == OverrideMode.Force);
        }

        /// <summary>
        /// A placement enabled while the SDK runs registers on its first Update, once its fields
        /// are set.
        /// </summary>
        private void Update()
        {
            if (!registered && BeldenixSDK.IsInitialized)
            {
                Register();
            }
            if (!registered)
            {
                return;
            }

            RefreshContent();
            ShowTexture();

            bool canRender = CanRender();
            if (canRender != renderable)
            {
                renderable = canRender;
                RenderChangeEvent?.Invoke(this, canRender);
            }
        }

        /// <summary>
        /// Eligible for the pool: registered, enabled and with a format.
        /// </summary>
        internal bool IsEligibleForPool()
        {
            return registered && isActiveAndEnabled && adFormat != null;
        }

        /// <summary>
        /// Resolves the content to show now.
        /// </summary>
        internal void RefreshContent()
        {
            BeldenixAdContent content = IsPooled() ? BeldenixSDK.ContentManager.pool.GetEffectiveAdContent(this) : ownContent;
            if (content != currentContent)
            {
                SetContent(content);
            }
        }

        /// <summary>
        /// Stops showing the current content.
        /// </summary>
        internal void ClearContent()
        {
            SetContent(null);
            ShowTexture();
        }

        private void SetContent(BeldenixAdContent content)
        {
            if (currentContent != null)
            {
                currentContent.placements.Remove(this);
            }
            currentContent = content;
            if (content != null)
            {
                content.placements.Add(this);
                if (content.IsLoaded)
                {
                    BeldenixSDK.ContentManager.OnPlacementLoaded(this);
                }
            }
        }

        internal void OnContentLoaded()
        {
            ContentLoadedEvent?.Invoke(this);
        }

        internal bool CanRender()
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
            if (texture == null && currentContent != null)
            {
                texture = currentContent.shownTexture;
            }
            if (texture == displayedTexture)
            {
                return;
            }

            displayedTexture = texture;
            if (rawImage != null)
            {
                rawImage.texture = texture;
            }
            else if (GetComponent<Renderer>() != null)
            {
                GetComponent<Renderer>().material.mainTexture = texture;
            }
        }

        internal void SetProgress(float progress)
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
            BeldenixAdContent content = currentContent;
            if (content == null || !content.IsLoaded)
            {
                return;
            }

            content.Interact(this, pixelCoordinate);
            if (content.CanFireTrackingClickedUrlsOnClick())
            {
                BeldenixSDK.ContentManager.OnContentClicked(content);
            }
            BeldenixSDK.ContentManager.OnPlacementClicked(this);
        }

        /// <summary>
        /// Converts a world hit point on the quad into pixels of the shown ad, origin top left.
        /// </summary>
        internal Vector2 CalculatePixelCoordinates(Vector3 hitPoint)
        {
            Vector3 local = transform.InverseTransformPoint(hitPoint);
            float width = displayedTexture != null ? displayedTexture.width : adFormat.GetWidth();
            float height = displayedTexture != null ? displayedTexture.height : adFormat.GetHeight();
            return new Vector2((local.x + 0.5f) * width, (0.5f - local.y) * height);
        }
    }
}
