using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace common {
	/// <summary>
	/// The framework's one updated object, made on first use of any static member. It runs
	/// coroutines, conditional actions and the main-thread part of worker tasks.
	/// </summary>
	public class CommonApplication : MonoBehaviour {
		static CommonApplication instance;
		static Queue<Action> completedTasks = new Queue<Action>();
		static List<KeyValuePair<Func<bool>, Action>> pendingActions = new List<KeyValuePair<Func<bool>, Action>>();

		public static event Action onAppUpdate;
		public static event Action<bool> onAppPause;

		static CommonApplication() {
			instance = new GameObject("CommonApplication").AddComponent<CommonApplication>();
		}

		public static Coroutine StartCoroutine(IEnumerator routine, Action done = null) {
			return ((MonoBehaviour)instance).StartCoroutine(done == null ? routine : Then(routine, done));
		}

		public static Coroutine StartUnbreakableCoroutine(IEnumerator routine) {
			return ((MonoBehaviour)instance).StartCoroutine(routine);
		}

		static IEnumerator Then(IEnumerator routine, Action done) {
			while (routine.MoveNext())
				yield return routine.Current;
			done();
		}

		public static void ExecuteUnbreakableIf(Func<bool> condition, Action action) {
			if (condition())
				action();
			else
				pendingActions.Add(new KeyValuePair<Func<bool>, Action>(condition, action));
		}

		// The task runs on a worker thread; complete runs on the main thread in a later frame.
		public static void PerformTaskAsync(WaitCallback task, object state, WaitCallback complete) {
			ThreadPool.QueueUserWorkItem(delegate {
				try {
					task(state);
				} catch (Exception e) {
					Debug.LogError(e);
				}
				if (complete != null) {
					lock (completedTasks)
						completedTasks.Enqueue(() => complete(state));
				}
			});
		}

		void Update() {
			Action[] completed;
			lock (completedTasks) {
				completed = completedTasks.ToArray();
				completedTasks.Clear();
			}
			foreach (var complete in completed)
				complete();

			foreach (var pending in pendingActions.ToArray()) {
				if (pending.Key()) {
					pendingActions.Remove(pending);
					pending.Value();
				}
			}

			if (onAppUpdate != null)
				onAppUpdate();
		}

		void OnApplicationPause(bool pauseStatus) {
			if (onAppPause != null)
				onAppPause(pauseStatus);
		}
	}
}
