/*
 * Reads the engine's touch list on every framework update and keeps one STouch per finger id from
 * the finger's first sight to its end. Each frame it refreshes that record and raises a start,
 * move or up event with it. A finger whose phase is neither began, moved nor stationary raises up
 * and is forgotten.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace common {
	/// <summary>
	/// Turns the engine's touches into touch events, each frame.
	/// </summary>
	public class STouchPad {
		Dictionary<int, STouch> touches = new Dictionary<int, STouch>();

		public event Action<STouch> OnTouchStart;
		public event Action<STouch> OnTouchMove;
		public event Action<STouch> OnTouchUp;

		public STouchPad() {
			CommonApplication.onAppUpdate += OnAppUpdate;
		}

		void OnAppUpdate() {
			for (int i = 0; i < Input.touchCount; i++) {
				Touch t = Input.GetTouch(i);
				STouch touch;
				// A finger first seen after its Began frame still gets a record, with its start
				// time and position taken from that later frame.
				if (t.phase == TouchPhase.Began || !touches.TryGetValue(t.fingerId, out touch)) {
					touch = new STouch { touchId = t.fingerId, startTime = Time.realtimeSinceStartup, startPosition = t.position };
					touches[t.fingerId] = touch;
				}
				touch.phase = t.phase;
				touch.position = t.position;
				touch.deltaPosition = t.deltaPosition;
				touch.deltaTime = t.deltaTime;
				touch.tapCount = t.tapCount;

				Action<STouch> handler;
				if (t.phase == TouchPhase.Began) {
					handler = OnTouchStart;
				} else if (t.phase == TouchPhase.Moved || t.phase == TouchPhase.Stationary) {
					handler = OnTouchMove;
				} else {
					touches.Remove(t.fingerId);
					handler = OnTouchUp;
				}
				if (handler != null)
					handler(touch);
			}
		}
	}
}
