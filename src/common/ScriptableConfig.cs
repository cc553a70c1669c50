using UnityEngine;

namespace common {
	/// <summary>
	/// A config asset with one shared instance, made on first use; the game sets its values in code.
	/// </summary>
	public class ScriptableConfig<T> : ScriptableObject where T : ScriptableObject {
		static T instance_;

		public static T instance {
			get {
				if (instance_ == null)
					instance_ = CreateInstance<T>();
				return instance_;
			}
		}

		protected virtual bool isCommon { get { return false; } }
	}
}
