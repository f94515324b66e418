/*
 * Keeps the latest visibility, square and viewability for one subject, and builds up a viewing
 * progress from 0 to 1 while all three are above their thresholds. On each pass the updater calls
 * ResetChanges, UpdatePlacementStatus, UpdatePlacementProgressCapture and ApplyChanges; since
 * ApplyChanges zeroes progress after a pass that did not advance it, progress builds up only over
 * consecutive valid passes. StartReceivingStats sets progress to -1, so the next valid pass raises
 * ProgressStartEvent; reaching 1 raises ProgressEndEvent once. When the placement has a container
 * with fields, status and progress are passed on to them too.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;
using Beldenix.Extensions;

namespace Beldenix
{
	internal class PlacementObserver<T>
	{

		public readonly T subject = default;
		public readonly BeldenixPlacement placement;

		/// <summary>
		/// Fired when viewing progress starts
		/// </summary>
		public event Action<T> ProgressStartEvent;

		/// <summary>
		/// Fired when viewing progress reaches its end
		/// </summary>
		public event Action<T> ProgressEndEvent;

		[PublicAPI]
		public float visibility
		{
			get => _visibility;
			private set => _visibility = value;
		}
		[PublicAPI]
		public float viewability
		{
			get => _viewability;
			private set => _viewability = value;
		}
		
		[PublicAPI]
		public float square
		{
			get => _square;
			private set => _square = value;
		}
		[PublicAPI]
		public float progress
		{
			get => _progress;
			private set => _progress = value;
		}

		private float _visibility;
		private float _viewability;
		private float _square;
		private float _progress;
		
		private bool _isProgressing;

		/// <summary>
		/// Latched after the end event, which keeps progress at 1 until StartReceivingStats clears
		/// it.
		/// </summary>
		private bool _isProgressWasEnd;

		/// <summary>
		/// The thresholds are strict: a value exactly at the limit fails.
		/// </summary>
		internal const float MinSquare = 0.015f;
		internal const float MinViewability = 0.25f;
		internal const float MinVisibility = 0.2f;

		public PlacementObserver(T subject)
		{
			this.subject = subject;
			if (subject is BeldenixPlacement)
			{
				placement = subject as BeldenixPlacement;
			}
		}

		public void ResetChanges()
		{
			_isProgressing = false;
			if (placement != null)
			{
				var placementContainer = placement.placementContainer;
				if (placementContainer != null && placementContainer.placementFields != null)
				{
					placementContainer.placementFields.ResetChanges();
				}
			}
		}

		public void ApplyChanges()
		{
			// Progress of 0.6 drops to 0 after a pass that fails the checks, while a pending -1
			// and a finished 1 are kept.
			if (!_isProgressing && _progress >= 0 && !_isProgressWasEnd)
			{
				_progress = 0;
			}
			
			if (placement != null)
			{
				var placementContainer = placement.placementContainer;
				if (placementContainer != null && placementContainer.placementFields != null)
				{
					placementContainer.placementFields.ApplyChanges();
				}
			}
		}

		public void StartReceivingStats()
		{
			_progress = -1;
			_isProgressWasEnd = false;
		}
		
		public void UpdatePlacementStatus(float visibility, float square, float viewability)
		{
			this._visibility = visibility;
			this._square = square;
			this._viewability = viewability;
		}

		public bool IsAdClicksVisible()
		{
			return visibility > MinVisibility;
		}
		
		public bool IsAdClicksViewable()
		{
			return viewability > MinViewability;
		}
		
		public bool IsAdClicksNotTooSmall()
		{
			return square > MinSquare;
		}

		public bool IsValidToTraking()
		{
			return IsAdClicksVisible() && IsAdClicksViewable() && IsAdClicksNotTooSmall();
		}

		public void UpdatePlacementProgressCapture(float deltaTime, float adTimeDivide)
		{
			if (!IsValidToTraking()) return;
			
			_isProgressing = true;
			// -1 raises the start event, and the addition and clamp below bring it to 0; for
			// example, -1 + 0.1 is -0.9, which is clamped to 0.
			if (_progress < 0)
			{
				ProgressStartEvent.Notify(subject);
			}

			if (_progress < 1)
			{
				// With a 0.1 s delta and a divisor of 2, progress grows by 0.05.
				_progress += (deltaTime / adTimeDivide);
			}

			if (_progress >= 1.0f && !_isProgressWasEnd)
			{
				ProgressEndEvent.Notify(subject);
				_isProgressWasEnd = true;
			}

			_progress = Mathf.Clamp01(_progress);

			if (placement != null)
			{
				var placementContainer = placement.placementContainer;
				// The fields are updated only if they have not already progressed in this pass.
				if (placementContainer != null && placementContainer.placementFields != null && !placementContainer.placementFields._isProgressing)
				{
					placementContainer.placementFields.UpdatePlacementStatus(_visibility, _square, _viewability);
					placementContainer.placementFields.UpdatePlacementProgressCapture(deltaTime, adTimeDivide);
				}
			}
		}
		
	}
}
