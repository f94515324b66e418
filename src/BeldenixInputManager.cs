/*
 * Reads pointer input every frame through BeldenixSDK.inputBackend and does two jobs. It watches
 * the last 20 presses for a fixed multi-stage tap pattern that toggles the debug window. When
 * autoFollowPlacements is on, it also turns short taps into placement interactions. A tap is first
 * raycast against the screen-space canvases registered through RegisterCanvasForRaycast, where a
 * mute icon or a clickable screen-space placement consumes it; otherwise a physics ray from the
 * main camera looks for a world-space placement. GetEventSystem supplies the EventSystem that
 * canvas raycasts need, creating one through the backend if none exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Beldenix;

namespace Beldenix
{
    class BeldenixInputManager : MonoBehaviour
    {    
        /// <summary>
        /// Largest pointer movement on each axis, in pixels, between press and release that still
        /// counts as a tap.
        /// </summary>
        private float maximumDrag = 50f;
        /// <summary>
        /// A tap must be released within this many seconds of the press, measured in unscaled time.
        /// </summary>
        private float maximumTapTime = 0.3f;
        /// <summary>
        /// Set on each press and compared on release in HandlePlacementClicks.
        /// </summary>
        private float pressTime;
        private Vector3 startDragPos;
        /// <summary>
        /// Canvases become Unity-null when destroyed; such entries are skipped during raycasts and
        /// pruned by RemoveInvalidCanvases.
        /// </summary>
        private List<Canvas> canvases = new List<Canvas>();
        /// <summary>
        /// One entry per press: x and y in pixels, and z the unscaled time in seconds. Only the
        /// newest 20 are kept.
        /// </summary>
        private List<Vector3> secretBuffer = new List<Vector3> ();

        /// <summary>
        /// Event system GameObject created by the backend when no other exists; it is destroyed
        /// once an SDK override is set.
        /// </summary>
        internal GameObject eventSystemInstance = null;
        /// <summary>
        /// Cached EventSystem component of eventSystemInstance, returned while no SDK override or
        /// current event system exists.
        /// </summary>
        internal EventSystem override_eventSystem = null;

    	void Update ()
    	{
            // Updated first so the pressed and released queries below reflect this frame.
            BeldenixSDK.inputBackend.Update();

            PollForDebugMode();
            
            if (BeldenixSDK.autoFollowPlacements)
            {
            	HandlePlacementClicks();
            }
        }

        /// <summary>
        /// Destroyed canvases are pruned before each addition; a canvas registered twice is kept
        /// twice.
        /// </summary>
        internal void RegisterCanvasForRaycast(Canvas screenSpaceCanvas)
        {
            RemoveInvalidCanvases();
            canvases.Add(screenSpaceCanvas);
        }

        internal void RemoveInvalidCanvases()
        {
            List<int> removeIndices = null;
            // Scanning from the end makes removeIndices descending, so each RemoveAt leaves the
            // pending indices valid. The list is allocated only when something needs removing.
            for (int i = canvases.Count - 1; i >= 0; --i)
            {
                Canvas canvas = canvases[i];
                if (canvas == null)
                {
                    if (removeIndices == null)
                    {
                        removeIndices = new List<int>();
                    }
                    // canvas is a dead variable
                    removeIndices.Add(i);
                }
            }

            if (removeIndices != null)
            {
                foreach (int ri in removeIndices)
                {
                    canvases.RemoveAt(ri);
                }
            }
        }

        /// <summary>
        /// True only when the hit object itself carries a BeldenixPlacement; parent objects are not
        /// searched.
        /// </summary>
        internal bool IsOutlineRaycastResult(RaycastResult r)
        {
            // try find input component
            if (r.gameObject != null)
            {
                BeldenixPlacement component = r.gameObject.GetComponent<BeldenixPlacement>();
                if (component != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on every press once 20 presses are stored, so the pattern is tested on a sliding
        /// window. A failed check simply returns and waits for the next press. The 20 taps form
        /// five groups of four; inside a group, consecutive taps stay within boxSize on each axis
        /// and within maxDeltaSeconds in time, and steps between groups may take up to twice that
        /// time.
        /// </summary>
        void PollForDebugMode()
        {
        	IBeldenixInputBackend backend = BeldenixSDK.inputBackend;
            if (backend.PointerJustPressed() && secretBuffer != null)
            {
                // touch buffer
                Vector2 pos = backend.PointerPosition();
                secretBuffer.Add(new Vector3(pos.x, pos.y, Time.unscaledTime));
                // Drops the oldest presses so the window always ends at the newest one.
                while (secretBuffer.Count > 20)
                {
                    secretBuffer.RemoveAt(0);
                }
                if (secretBuffer.Count == 20)
                {
                    // uh oh, something special
                    Camera maincamera = BeldenixSDK.placementManager.GetMainBeldenixCamera();
                    if (maincamera != null)
                    {
                        int w = maincamera.pixelWidth;
                        int h = maincamera.pixelHeight;
                        int tapIndex = 0;

                        // always have a little bit of lower margin
                        // so not confused with normal double and triple taps
                        float boxSize = Mathf.Min(w, h) * 0.1f;

                        // double + triple tap
                        // 0.4 is maximum interval, but 20x more forgiving in editor
                        float maxDeltaSeconds = 0.4f * (Application.isEditor ? 20 : 1);
                        // For a 1080×1920 camera, boxSize is 108 pixels; maxDeltaSeconds is 0.4 s
                        // on a device and 8 s in the editor. The first group is taps 0 to 3.
                        Vector3 tap = secretBuffer[tapIndex];
                        Vector3 nextTap = secretBuffer[tapIndex + 1];
                        while (tapIndex < 3)
                        {
                            if (Mathf.Abs(nextTap.x - tap.x) > boxSize) { return; }
                            if (Mathf.Abs(nextTap.y - tap.y) > boxSize) { return; }
                            if (Mathf.Abs(nextTap.z - tap.z) > maxDeltaSeconds) { return; }
                            tapIndex++;
                            tap = nextTap;
                            nextTap = secretBuffer[tapIndex + 1];
                        }

                        // Step from tap 3 to tap 4: y must fall by more than boxSize, which is
                        // downward because screen y grows upward.
                        if (Mathf.Abs(nextTap.x - tap.x) > boxSize) { return; }
                        if (nextTap.y - tap.y >= -boxSize) { return; } // 2nd tap must be at least "boxSize" lower than the 1st one; only makes sense for portrait
                        if (Mathf.Abs(nextTap.z - tap.z) > maxDeltaSeconds * 2) { return; }

                        // triple tap
                        tapIndex = 4;
                        // Second group, taps 4 to 7, followed by the same downward step to tap 8.
                        tap = secretBuffer[tapIndex];
                        nextTap = secretBuffer[tapIndex + 1];
                        while (tapIndex < 7)
                        {
                            if (Mathf.Abs(nextTap.x - tap.x) > boxSize) { return; }
                            if (Mathf.Abs(nextTap.y - tap.y) > boxSize) { return; }
                            if (Mathf.Abs(nextTap.z - tap.z) > maxDeltaSeconds) { return; }
                            tapIndex++;
                            tap = nextTap;
                            nextTap = secretBuffer[tapIndex + 1];
                        }

                        if (Mathf.Abs(nextTap.x - tap.x) > boxSize) { return; }
                        if (nextTap.y - tap.y >= -boxSize) { return; } // 2nd tap must be at least "boxSize" lower than the 1st one; only makes sense for portrait
                        if (Mathf.Abs(nextTap.z - tap.z) > maxDeltaSeconds * 2) { return; }

                        // close taps
                        tapIndex = 8;
                        // Third group, taps 8 to 11.
                        tap = secretBuffer[tapIndex];
                        nextTap = secretBuffer[tapIndex + 1];
                        while (tapIndex < 11)
                        {
                            if (Mathf.Abs(nextTap.x - tap.x) > boxSize) { return; }
                            if (Mathf.Abs(nextTap.y - tap.y) > boxSize) { return; }
                            if (Mathf.Abs(nextTap.z - tap.z) > maxDeltaSeconds) { return; }
                            tapIndex++;
                            tap = nextTap;
                            nextTap = secretBuffer[tapIndex + 1];
                        }

                        if (Mathf.Abs(nextTap.x - tap.x) > boxSize) { return; }
                        // The step from tap 11 to tap 12 passes only when y rises by more than
                        // boxSize.
                        if (nextTap.y - tap.y <= boxSize) { return; } // "close taps" must not move a lot on portrait
                        if (Mathf.Abs(nextTap.z - tap.z) > maxDeltaSeconds * 2) { return; }

                        // transition to further away taps
                        tapIndex = 12;
                        // Fourth group, taps 12 to 15; the step to tap 16 checks only timing, so
                        // that tap may be anywhere.
                        tap = secretBuffer[tapIndex];
                        nextTap = secretBuffer[tapIndex + 1];
                        while (tapIndex < 15)
                        {
                            if (Mathf.Abs(nextTap.x - tap.x) > boxSize) { return; }
                            if (Mathf.Abs(nextTap.y - tap.y) > boxSize) { return; }
                            if (Mathf.Abs(nextTap.z - tap.z) > maxDeltaSeconds) { return; }
                            tapIndex++;
                            tap = nextTap;
                            nextTap = secretBuffer[tapIndex + 1];
                        }
                        if (Mathf.Abs(nextTap.z - tap.z) > maxDeltaSeconds * 2) { return; }

                        // case 4, 5 - diagonal landscape taps
                        tapIndex = 16;
                        tap = secretBuffer[tapIndex];
                        nextTap = secretBuffer[tapIndex + 1];
                        // Final group, taps 16 to 19, where each tap must lie in the left or right
                        // quarter of the width. On a 1080-wide camera, any x between 270 and 810
                        // fails.
                        if (tap.x >= w * 0.25 && tap.x <= w * 0.75) { return; }
                        while (tapIndex < 19)
                        {
                            // Consecutive taps must switch sides, left to right or right to left,
                            // while y stays within boxSize.
                            if (nextTap.x >= w * 0.25 && nextTap.x <= w * 0.75) { return; }
                            if (nextTap.x < w * 0.25 && tap.x < w * 0.25) { return; }
                            if (nextTap.x > w * 0.75 && tap.x > w * 0.75) { return; }
                            if (Mathf.Abs(nextTap.y - tap.y) > boxSize) { return; }
                            if (Mathf.Abs(nextTap.z - tap.z) > maxDeltaSeconds) { return; }
                            tapIndex++;
                            tap = nextTap;
                            // Guards the read so that index 20, past the end of the buffer, is
                            // never accessed after the last pair.
                            if (tapIndex < 19)
                            {
                                nextTap = secretBuffer[tapIndex + 1];
                            }
                        }

                        // Clearing the buffer means the next toggle needs a fresh run of 20
                        // presses.
                        BeldenixDebugModeWindow.showDebugMode = !BeldenixDebugModeWindow.showDebugMode;
                        secretBuffer.Clear();

                    }
                }
            }
        }

        /// <summary>
        /// A press stores the time and position, and the release counts as a tap only within
        /// maximumTapTime and under maximumDrag on both axes. For example, a press at (100,200)
        /// released at (140,230) after 0.2 s is a tap, but a release at (160,200) has moved 60 px
        /// and is ignored. Canvas hits are tried before the physics ray, and the first match
        /// returns.
        /// </summary>
        internal void HandlePlacementClicks()
        {
        	IBeldenixInputBackend backend = BeldenixSDK.inputBackend;
        	
        	// detect placement clicks
            if (backend.PointerJustPressed())
            {
                pressTime = Time.unscaledTime;
                startDragPos = backend.PointerPosition();
            }

            if (backend.PointerJustReleased())
            {
                Vector3 endDragPos = backend.PointerPosition();

                // check distance
                if (Time.unscaledTime - pressTime < maximumTapTime
                    && Mathf.Abs(startDragPos.x - endDragPos.x) < maximumDrag
                    && Mathf.Abs(startDragPos.y - endDragPos.y) < maximumDrag)
                {
                    BeldenixPlacementManager manager = BeldenixSDK.placementManager;
                    Camera cam = manager != null ? manager.GetMainBeldenixCamera() : null;
                    if (cam == null)
                    {
                        BeldenixDebug.LogError("MainCamera not found, unable to raycast placement");
                        return;
                    }

                    var eventSys = GetEventSystem();
                    if (eventSys != null) {
                    	bool canvasesContainedInvalidRefs = false;
    	            	// One list is reused for all canvases and cleared after each, so every
    	            	// canvas's results are handled on their own.
    	            	List<RaycastResult> raycastResults = new List<RaycastResult>();
    	                PointerEventData pointerEventData = new PointerEventData(eventSys);
    	                pointerEventData.position = backend.PointerPosition();
    	                for (int f = 0; f < canvases.Count; ++f)
    	                {
    	                	Canvas canvas = canvases[f];
    	                	if (canvas == null)
    	                	{
    	                		canvasesContainedInvalidRefs = true;
    	                		continue;
    	                	}
    	                    // Adds a GraphicRaycaster when the canvas has none so it can be
    	                    // hit-tested.
    	                    GraphicRaycaster gr = canvas.gameObject.GetComponent<GraphicRaycaster>();
    	                    if (gr == null)
    	                    {
    	                        gr = canvas.gameObject.AddComponent<GraphicRaycaster>();
    	                    }

    	                    if (gr != null)
    	                    {
    	                    	gr.Raycast(pointerEventData, raycastResults);

    			                // look for BeldenixPlacementAudio mute button
    			                for (int j = 0; j < raycastResults.Count; j++)
    			                {
    			                	// special case - check for icon hit detect
    			                    RaycastResult loopResult = raycastResults[j];
    			                    // The mute icon is matched by GameObject name and takes
    			                    // precedence over any placement on the same canvas. Its
    			                    // BeldenixPlacementAudio is searched from the icon upward
    			                    // through its parents.
    			                    if (loopResult.gameObject != null &&
    			                        loopResult.gameObject.name == "Beldenix Placement Mute Icon" )
    			            	    {
    			                        BeldenixPlacementAudio audio = loopResult.gameObject.GetComponentInParent<BeldenixPlacementAudio>();
    			                        audio.ToggleMute();
    			                        return;
    			                    }
    			                }

    			                for (int j = 0; j < raycastResults.Count; j++)
    			                {
    			                    RaycastResult loopResult = raycastResults[j];
    			                    if (loopResult.gameObject != null)
    			                    {
    			                        BeldenixPlacement placement = loopResult.gameObject.GetComponent<BeldenixPlacement>();
    			                        if (placement != null)
    			                        {
    			                            // World-space placements are left to the physics ray.
    			                            // A screen-space hit receives a random normalized
    			                            // coordinate between 0.2 and 0.8 on each axis instead
    			                            // of the touched point.
    			                            if (placement.IsScreenSpaceCanvas() && placement.clickInteraction)
    			                            {
    			                                placement.Interact(new Vector2(UnityEngine.Random.Range(0.2f, 0.8f), 
    			                                                               UnityEngine.Random.Range(0.2f, 0.8f)));
    			                                return;
    			                            }
    			                        }
    			                    }
    			                }
    			                raycastResults.Clear();
    		            	}
    	                }
    	                // Pruning waits until after the loop so the list is not changed while
    	                // being indexed; an early return above skips it.
    	                if (canvasesContainedInvalidRefs) {
    	                	RemoveInvalidCanvases();
    	                }
    	            }

                    // run physics on main camera
                    Ray ray = cam.ScreenPointToRay(endDragPos);
                    RaycastHit hit;
                    // Only the first collider on the interaction layers counts. That collider's
                    // own object must carry the placement, and the hit point is converted to pixel
                    // coordinates on it.
                    if (Physics.Raycast(ray, out hit, Mathf.Infinity, BeldenixPreferences.instance.interactionLayerMask))
                    {
                        BeldenixPlacement placement = hit.collider.GetComponent<BeldenixPlacement>();
                        if (placement != null &&
                            !placement.IsScreenSpaceCanvas() &&
                            placement.clickInteraction)
                        {
                            Vector2 pixelCoordinate = placement.CalculatePixelCoordinates(hit.point);
                            placement.Interact(pixelCoordinate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Order of preference: the SDK override, then EventSystem.current, then the cached
        /// component of the self-made instance, and only then a newly created one.
        /// </summary>
        internal EventSystem GetEventSystem()
        {
            if (BeldenixSDK.override_eventSystem != null)
            {
                // someone injected a custom event system, use that
                if (eventSystemInstance != null)
                {
                    // The self-made instance is destroyed as soon as an override has been
                    // injected.
                    Destroy(eventSystemInstance);
                    eventSystemInstance = null;
                }
                if (this.override_eventSystem != BeldenixSDK.override_eventSystem)
                {
                    this.override_eventSystem = null;
                }
                return BeldenixSDK.override_eventSystem;
            }

            if (EventSystem.current != null)
            {
                // use the current event system that is active
                return EventSystem.current;
            }

            if (this.override_eventSystem != null)
            {
                return this.override_eventSystem;
            }
            // Created once when first needed and then reused; its EventSystem component is cached
            // in override_eventSystem.
            if (eventSystemInstance == null)
            {
                // couldn't find native event system; create our own
                eventSystemInstance = BeldenixSDK.inputBackend.CreateEventSystem();
                
            }
            // use our own event system
            this.override_eventSystem = eventSystemInstance.GetComponent<EventSystem>();
            return this.override_eventSystem;
        }
    }
}
