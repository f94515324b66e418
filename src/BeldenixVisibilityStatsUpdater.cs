/*
 * Measures how visible each placement is, how large it is on screen and what share of its sample
 * points can be seen, and passes these values to the matching observer, which advances a viewing
 * progress. The per-frame path samples a 4x4 grid of points for each placement and raycasts them
 * at once. The per-second path packs every placement's points into one flat array, asks the
 * rendering engine to compute their visibility, and subscribes for the result;
 * OnPointsVisibilityReceived then walks that array in the same order. The placement and container
 * arrays must match by index, and _notProcessedYet blocks a new request while one is pending.
 * lastUpdate holds the time of the previous pass, so the gap between passes becomes the progress
 * delta.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Beldenix
{
	internal class BeldenixVisibilityStatsUpdater
	{
		/// <summary>
		/// Scratch corner buffer handed to CalculateVisibleArea, so no array is allocated on each
		/// call.
		/// </summary>
		private Vector3[] _points = new Vector3[4];
		/// <summary>
		/// Reused hit buffer for the raycasts in IsVisible.
		/// </summary>
		private RaycastHit[] _cameraRays = new RaycastHit[2];
		
		/// <summary>
		/// Kept from the request so the callback reads the same placements, in the same order, as
		/// the points it sent.
		/// </summary>
		private BeldenixPlacement[] _placementArray;
		private PlacementObserver<BeldenixPlacement>[] _containerArray;
		
		/// <summary>
		/// Flat point buffer: placement i owns slots i*16 through i*16+15.
		/// </summary>
		private Vector3[] points;
		/// <summary>
		/// -1 means there is no reference time yet, so the next pass measures a zero delta.
		/// </summary>
		private float lastUpdate = -1;
		
		private Camera gCamera;
		
		private const int DEFAULT_WIDTH_POINTS_AMOUNT = 4;
		private const int DEFAULT_HEIGHT_POINTS_AMOUNT = 4;
		
		/// <summary>
		/// A placement covering 15% of the screen's pixels already counts as full size; on a
		/// 1920x1080 screen that is 311040 pixels.
		/// </summary>
		private const float MAX_AD_SQUARE_TO_SCREEN_SQUARE_RATIO = 0.15f;
		
		internal bool stopUpdating;
		
		/// <summary>
		/// True from sending a request until its result arrives or is dropped.
		/// </summary>
		private bool _notProcessedYet;
		
		private int GetCapacityPoints
		{
			// 4 x 4 = 16 sample points per placement.
			get => DEFAULT_WIDTH_POINTS_AMOUNT * DEFAULT_HEIGHT_POINTS_AMOUNT;
		}
		
		public void ComputePlacementsVisibilityPerSecond(BeldenixPlacement[] placements, PlacementObserver<BeldenixPlacement>[] containers)
		{
			// A request is still pending, or the SDK has stopped.
			if (_notProcessedYet || stopUpdating) 
			{
				return;
			}
			if (placements.Length == 0)
			{
				// With nothing to measure, the time reference is cleared so idle time is not
				// counted as viewing time later.
				lastUpdate = -1;
				return;
			}
			if (placements.Length != containers.Length)
			{
				BeldenixDebug.LogError("VisibilityStatsUpdater params mismatch");
				return;
			}
	
			gCamera = BeldenixSDK.RenderingEngine.GetCamera();
			if (gCamera == null) // waiting for camera being initialized 
			{
				return;
			}
			
			_placementArray = placements;
			_containerArray = containers;

			// The buffer is rebuilt on each request; for example, 3 placements give 48 points.
			points = new Vector3[placements.Length * GetCapacityPoints];

			for (var i = 0; i < placements.Length; i++)
			{
				var placement = placements[i];
				if (placement != null)
				{
					if (placement.pointsVisibility == null)
					{
						// Two rows of 16 values, written in turn by OnPointsVisibilityReceived.
						placement.pointsVisibility =
							new float[][] { new float[GetCapacityPoints], new float[GetCapacityPoints] };
					}

					var samplePoints = BeldenixFunctions.GenerateWarpCorners(gCamera, placement, DEFAULT_HEIGHT_POINTS_AMOUNT, DEFAULT_WIDTH_POINTS_AMOUNT);
					for (var j = 0; j < GetCapacityPoints; j++)
					{
						// A null placement leaves its 16 slots at zero but still takes them, so
						// the indexes of later placements stay aligned.
						points[i * GetCapacityPoints + j] = samplePoints[j];
					}

					DrawPlacementDebugPoints(placement);
				}
			}
			BeldenixSDK.RenderingEngine.ComputePointsVisibility(points);
			// The handler removes itself once it has run, so each request leads to one
			// subscription.
			BeldenixSDK.RenderingEngine.ReceiveComputePointsVisibilityEvent += OnPointsVisibilityReceived;
			_notProcessedYet = true;
		}
		
		public void OnPointsVisibilityReceived(float[] visibilities)
		{
			// When stopped or without a camera, the pending flag is cleared and the handler
			// unsubscribes; the SDK is checked first because the rendering engine is reached
			// through it.
			if (stopUpdating || gCamera == null) 
			{
				_notProcessedYet = false;

				if (BeldenixSDK.IsInitialized)
				{
					BeldenixSDK.RenderingEngine.ReceiveComputePointsVisibilityEvent -= OnPointsVisibilityReceived;
				}
				return;
			}

			if (lastUpdate == -1)
			{
				lastUpdate = Time.unscaledTime;
			}

			var camOrthoEnabled = gCamera != null && gCamera.orthographic;
			
			var visIndex = 0;
			for (var i = 0; i < _placementArray.Length; i++)
			{
				var placement = _placementArray[i];
				
				if (placement == null || placement.gameObject == null)
				{
					// Skipping a placement still moves past its 16 results, keeping visIndex
					// aligned with the points.
					visIndex += GetCapacityPoints;
					continue;
				}

				// The index cycles through the rows (0, 1, 0, ... for two rows); pointsComputed
				// becomes true when it lands on the last row and is never cleared here.
				placement.measurementIndex = (placement.measurementIndex + 1) % placement.pointsVisibility.Length;

				if (placement.measurementIndex == placement.pointsVisibility.Length - 1)
				{
					placement.pointsComputed = true;
				}
				
				var container = _containerArray[i];

				float livePointsCount = 0;
				for (var j = 0; j < GetCapacityPoints; j++)
				{
					placement.pointsVisibility[placement.measurementIndex][j] = visibilities[visIndex];
					// Canvas placements ignore the engine's value and count a point only if a
					// raycast reaches it.
					if (placement.IsCanvasPlacement())
					{
						if (BeldenixFunctions.IsVisible(gCamera, placement, points[visIndex], _cameraRays))
						{
							livePointsCount++;
						}
						
					}
					else if (placement.pointsComputed)
					{
						var pointsInvVisibility = placement.GetPointInvVisibility(j);
						
						if (BeldenixSDK.showDebugPoints)
						{
							if (BeldenixFunctions.IsVisible(gCamera, points[visIndex]))
							{
								if (pointsInvVisibility <= 0.75f)
								{
									Debug.DrawLine(gCamera.transform.position, points[visIndex], Color.green, Time.unscaledTime - lastUpdate);
								}
								else
								{
									Debug.DrawLine(gCamera.transform.position, points[visIndex], Color.red, Time.unscaledTime - lastUpdate);	
								}
							}
						}
						// A point counts in part: an inverse visibility of 0.25 adds 0.75.
						livePointsCount += (1f - pointsInvVisibility);
					}
					visIndex++;
				}

				// Orthographic cameras and canvas placements are treated as fully facing the
				// screen, with a weight of 1.
				var visibility = camOrthoEnabled || placement.IsCanvasPlacement() ? 1.0f : BeldenixFunctions.CalculateScreenNormalWeight(gCamera, placement.gameObject);

				var square = GetAdVisibilityToScreenSize(gCamera, placement);
				// For example, 12 point-weights out of 16 give a viewability of 0.75.
				var viewability = livePointsCount / GetCapacityPoints;
				
				// A world placement is not reported until pointsComputed is set.
				if (placement.IsCanvasPlacement() || placement.pointsComputed)
				{
					// The order matters: ApplyChanges zeroes progress unless
					// UpdatePlacementProgressCapture marked the observer as progressing in this
					// pass.
					container.ResetChanges();
					container.UpdatePlacementStatus(visibility, square, viewability);
					container.UpdatePlacementProgressCapture(Time.unscaledTime - lastUpdate, GetAdChunkDivide(placement.adFormat));
					container.ApplyChanges();
				}

				DrawCameraPointRays(placement);
			}
			// The next pass measures its delta from this time.
			lastUpdate = Time.unscaledTime;
			_notProcessedYet = false;
			
			BeldenixSDK.RenderingEngine.ReceiveComputePointsVisibilityEvent -= OnPointsVisibilityReceived;
		}
		
		public void ComputePlacementsVisibilityPerFrame(BeldenixPlacement[] placements, PlacementObserver<BeldenixPlacement>[] containers)
		{
			if (lastUpdate == -1)
			{
				lastUpdate = Time.unscaledTime;
			}
			
			// Synchronous path: it raycasts every grid point in the same call, with no engine
			// request.
			gCamera = BeldenixSDK.RenderingEngine.GetCamera();
			if (gCamera != null)
			{
				var camOrthoEnabled = gCamera.orthographic;

				for (var i = 0; i < placements.Length; i++)
				{
					var placement = placements[i];
					if (placement == null || placement.literallyIgnore) {
						continue;
					}
					var container = containers[i];
					int livePointsCount = 0;
					var visibility = camOrthoEnabled || placement.IsCanvasPlacement() ? 1.0f : BeldenixFunctions.CalculateScreenNormalWeight(gCamera, placement.gameObject);
					
					var checkPoints = BeldenixFunctions.GenerateWarpCorners(gCamera, placement, DEFAULT_HEIGHT_POINTS_AMOUNT, DEFAULT_WIDTH_POINTS_AMOUNT);
					foreach (var point in checkPoints)
					{
						// A weight of 0 skips the raycast and counts the point as hidden.
						var isPlacementHitedByRay = visibility > 0 && BeldenixFunctions.IsVisible(gCamera, placement, point, _cameraRays);
						if (isPlacementHitedByRay)
						{
							livePointsCount++;
						}
						
						if (!camOrthoEnabled && BeldenixSDK.showDebugPoints && !placement.IsCanvasPlacement() && BeldenixFunctions.IsVisible(gCamera, point))
						{
							Debug.DrawLine(gCamera.transform.position, point, isPlacementHitedByRay ? Color.green : Color.red, Time.unscaledTime - lastUpdate);
						}
					}
					
					var square = GetAdVisibilityToScreenSize(gCamera, placement);
					// Divides by the number of points actually returned, not by the constant 16.
					var viewability = (livePointsCount * 1.0F) / checkPoints.Length;

					container.ResetChanges();
					container.UpdatePlacementStatus(visibility, square, viewability);
					container.UpdatePlacementProgressCapture(Time.unscaledTime - lastUpdate, GetAdChunkDivide(placement.adFormat));
					container.ApplyChanges();
				}
			}

			lastUpdate = Time.unscaledTime;
		}
		
		private float GetAdVisibilityToScreenSize(Camera camera, BeldenixPlacement placement)
		{
			if (placement.IsCanvasPlacement())
			{
				// A canvas image's size is its rect times its local scale; 600x400 on 1920x1080
				// gives 240000 / 311040, about 0.77.
				var adWidth = (placement.rawImage.rectTransform.rect.width * placement.rawImage.rectTransform.localScale.x);
				var adHeight = (placement.rawImage.rectTransform.rect.height * placement.rawImage.rectTransform.localScale.y);
				return Mathf.Min((adWidth * adHeight)/(camera.pixelWidth * camera.pixelHeight * MAX_AD_SQUARE_TO_SCREEN_SQUARE_RATIO), 1.0f);
			}
			// Capped at 1, so anything larger than 15% of the screen counts the same.
			return Mathf.Min(BeldenixFunctions.CalculateVisibleArea(camera, placement.gameObject, _points) / 
							 (camera.pixelWidth*camera.pixelHeight * MAX_AD_SQUARE_TO_SCREEN_SQUARE_RATIO), 1.0f);
		}
		
		private void DrawPlacementDebugPoints(BeldenixPlacement placement)
		{
		}

		private void DrawCameraPointRays(BeldenixPlacement placement)
		{
		}

		private float GetAdChunkDivide(BeldenixAdFormat adFormat)
		{
			// Video progress grows at half speed, so it needs twice the valid viewing time to
			// reach 1.
			return adFormat.IsVideo() ? 2.0f : 1.0f;
		}
	}
}
