using System;
using System.Reflection;

namespace common {
	/// <summary>
	/// The debug menu's items: static methods marked [FloatingDebug.Item(group, name)].
	/// </summary>
	public static class FloatingDebug {
		[AttributeUsage(AttributeTargets.Method)]
		public class ItemAttribute : Attribute {
			public string group;
			public string name;

			public ItemAttribute(string group, string name) {
				this.group = group;
				this.name = name;
			}
		}

		// Runs the item; false when this library has none by that group and name.
		public static bool Run(string group, string name) {
			foreach (var type in typeof(FloatingDebug).Assembly.GetTypes()) {
				foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
					var item = method.GetCustomAttribute<ItemAttribute>();
					if (item != null && item.group == group && item.name == name) {
						method.Invoke(null, null);
						return true;
					}
				}
			}
			return false;
		}
	}
}
