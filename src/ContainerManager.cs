/*
 * A MonoBehaviour that keeps the set of placements to measure and drives the visibility updater
 * from Update. It follows placement add and remove events from the placement manager, plus each
 * placement's render-change and content-loaded events, and keeps one observer per placement
 * instance ID. On each throttled Update it copies the set into parallel placement and observer
 * arrays and sends them to the per-frame or per-second path, chosen once in Awake. Progress start
 * and end events from the observers are raised again as PlacementVisibleEvent and
 * PlacementViewableEvent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Beldenix.Extensions;

namespace Beldenix
{
	internal class ContainerManager : MonoBehaviour
	{
		/// <summary>
		/// A pass needs both more than 0.1 s since the last pass and more than this many counted
		/// frames.
		/// </summary>
		private static float UpdateInterval = 0.1F;

		private static int _FrameRatio = 6;
		
		private Dictionary<int, PlacementObserver<BeldenixPlacement>> _observerMap;
		
		private HashSet<BeldenixPlacement> _placements;

		private BeldenixVisibilityStatsUpdater _visibilityStatsUpdater;

		private float _nextUpdateTime;
		private int _frameCounter;

		/// <summary>
		/// Read once in Awake, so changing the SDK setting later has no effect on this instance.
		/// </summary>
		private bool _useSlowVisibilityComputing;

		/// <summary>
		/// Reused while the placement count stays the same, and reallocated only when it changes.
		/// </summary>
		private PlacementObserver<BeldenixPlacement>[] _observerArray;
		private BeldenixPlacement[] _placementArray;
		private int _observerArrayLength;

		/// <summary>
		/// Fired after placement enters in viewing state
		/// </summary>
		public event Action<BeldenixPlacement> PlacementVisibleEvent;
		
		/// <summary>
		/// Fired when placement has been viewed long enough to count as viewable
		/// </summary>
		public event Action<BeldenixPlacement> PlacementViewableEvent;
		
		/// <summary>
		/// Fired after ad content enters in viewing state
		/// </summary>
		public event Action<BeldenixAdContent> AdContentVisibleEvent;
		
		/// <summary>
		/// Fired when ad content has been viewed long enough to count as viewable
		/// </summary>
		public event Action<BeldenixAdContent> AdContentViewableEvent;

		private void Awake()
		{
			_observerMap = new Dictionary<int, PlacementObserver<BeldenixPlacement>>();
			_placements = new HashSet<BeldenixPlacement>();
			_visibilityStatsUpdater = new BeldenixVisibilityStatsUpdater();
			_useSlowVisibilityComputing = BeldenixSDK.UseSlowVisibilityComputing;
		}
		
		private void Start()
		{
			if (_visibilityStatsUpdater != null)
			{
				_visibilityStatsUpdater.stopUpdating = false;
			}
			
			BeldenixSDK.placementManager.PlacementAddEvent += OnPlacementAdded;
			BeldenixSDK.placementManager.PlacementRemoveEvent += OnPlacementRemoved;
			// OnStopSDK removes these same three subscriptions.
			BeldenixSDK.StopEvent += OnStopSDK;
		}

		private void OnStopSDK()
		{
			if (_visibilityStatsUpdater != null)
			{
				_visibilityStatsUpdater.stopUpdating = true;
			}
			BeldenixSDK.StopEvent -= OnStopSDK;
			BeldenixSDK.placementManager.PlacementAddEvent -= OnPlacementAdded;
			BeldenixSDK.placementManager.PlacementRemoveEvent -= OnPlacementRemoved;
		}

		void Update()
		{
			// The debug rendering preference skips both throttles and runs a pass every frame.
			if (_placements != null && (BeldenixPreferences.instance.debugRenderingEngine || 
										(Time.unscaledTime > _nextUpdateTime && _frameCounter > _FrameRatio)))
			{
				var cpuPlacementsCount = _placements.Count;
				
				// Calculate placement counts and reinitialize containers
				if (_observerArray == null || cpuPlacementsCount != _observerArrayLength)
				{
					_observerArray = new PlacementObserver<BeldenixPlacement>[cpuPlacementsCount];
					_placementArray = new BeldenixPlacement[cpuPlacementsCount];
					_observerArrayLength = cpuPlacementsCount;
				}

				// The arrays follow the set's order, and each placement's observer is looked up by
				// ID, so every placement in the set must have a registered observer or the lookup
				// throws.
				_placements.CopyTo(_placementArray);
				for (int i = 0; i < cpuPlacementsCount; i++)
				{
					_observerArray[i] = _observerMap[_placementArray[i].GetInstanceID()];
				}

				if (_useSlowVisibilityComputing)
				{
					_visibilityStatsUpdater.ComputePlacementsVisibilityPerFrame(_placementArray, _observerArray);
				}
				else
				{
					_visibilityStatsUpdater.ComputePlacementsVisibilityPerSecond(_placementArray, _observerArray);
				}

				_nextUpdateTime = Time.unscaledTime + UpdateInterval;
					
				// The counter is reset to 0 and then raised to 1 below, so it reaches 7 at the
				// check only seven frames later; passes are at least seven frames apart.
				_frameCounter = 0;
			}
			_frameCounter++;
		}
		
		internal PlacementObserver<BeldenixPlacement> GetPlacementObserver(BeldenixPlacement placement)
		{
			// Returns null for a placement that has no observer.
			if (_observerMap.ContainsKey(placement.GetInstanceID())){
				return _observerMap[placement.GetInstanceID()];
			}
			return null;
		}
		
		private void RegisterObserver(BeldenixPlacement placement)
		{
			var id = placement.GetInstanceID();
			// A duplicate ID keeps the first observer and its subscriptions.
			if (!_observerMap.ContainsKey(id)) {
				PlacementObserver<BeldenixPlacement> observer = new PlacementObserver<BeldenixPlacement>(placement);
				observer.ProgressStartEvent += OnPlacementProgressStart;
				observer.ProgressEndEvent += OnPlacementProgressEnd;
				_observerMap.Add(id, observer);
			}
		}

		public void OnPlacementAdded(BeldenixPlacement placement)
		{
			// Audio placements are not tracked at all.
			if (!placement.adFormat.IsAudio()) {
				placement.RenderChangeEvent += OnPlacementRenderChange;
				placement.ContentLoadedEvent += OnPlacementContentLoaded;

				RegisterObserver(placement);
				// A placement that is not recyclable enters the set only through a render change.
				if (placement.isRecyclable)
				{
					_placements.Add(placement);
				}
			}
		}
		
		public void OnPlacementRemoved(BeldenixPlacement placement)
		{
			if (!placement.adFormat.IsAudio()) {
				placement.RenderChangeEvent -= OnPlacementRenderChange;
				placement.ContentLoadedEvent -= OnPlacementContentLoaded;

				if (_observerMap.ContainsKey(placement.GetInstanceID())) {
					var observer = _observerMap[placement.GetInstanceID()];
					observer.ProgressStartEvent -= OnPlacementProgressStart;
					observer.ProgressEndEvent -= OnPlacementProgressEnd;
					_observerMap.Remove(placement.GetInstanceID());
				}
				_placements.Remove(placement);
			}
		}

		private void OnPlacementContentLoaded(BeldenixPlacement placement)
		{
			// Relies on the observer registered in OnPlacementAdded; it sets progress to -1 so the
			// next valid pass raises the start event.
			_observerMap[placement.GetInstanceID()].StartReceivingStats();
		}

		private void OnPlacementRenderChange(BeldenixPlacement placement, bool isRenderable)
		{
			if (isRenderable)
			{
				// Adding to a HashSet is idempotent, so repeated render changes do not create
				// duplicates.
				_placements.Add(placement);
			}
			else
			{
				_placements.Remove(placement);
			}
		}
		
		public void OnPlacementProgressStart(BeldenixPlacement placement) {
			PlacementVisibleEvent.Notify(placement);
		}
		
		public void OnPlacementProgressEnd(BeldenixPlacement placement) {
			PlacementViewableEvent.Notify(placement);
		}
		
		public void OnAdContentProgressStart(BeldenixAdContent content) {
			AdContentVisibleEvent.Notify(content);
		}
		
		public void OnAdContentProgressEnd(BeldenixAdContent content) {
			// The content is marked viewable before subscribers are told.
			content.OnViewable();
			AdContentViewableEvent.Notify(content);
		}
		
		public PlacementObserver<BeldenixPlacement> RegisterPlacementObserver(BeldenixPlacement placement)
		{
			// Returns the existing observer if there is one, otherwise a new one.
			RegisterObserver(placement);
			return _observerMap[placement.GetInstanceID()];
		}
	}
}
