/*
 * Holds the shared SDK configuration: enabled SDK names, app keys and secrets for each platform,
 * and some flags. Its properties turn these into build symbols. Enabled names are widened with
 * their SdkDeps dependencies and prefixed with SDK_. Plain field values become upper-case SDK_
 * keys with string values, read from SdkEnabler.instance.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace common {
public class SdkEnabler : ScriptableConfig<SdkEnabler> {
	[UnityEngine.HideInInspector]
	public List<string> enabledSdks;

	public string KTAppKeyAndroid;
	public string KTAppSecretAndroid;

	[UnityEngine.Serialization.FormerlySerializedAs("KTAppKeyiOS")]
	public string KTAppKeyIOS;

	[UnityEngine.Serialization.FormerlySerializedAs("KTAppSecretiOS")]
	public string KTAppSecretIOS;
	public bool useHelpshiftNotification;

	public string gcmSenderId;

	/// <summary>
	/// Repeats passes until one adds nothing, which pulls in dependencies of dependencies. The
	/// Contains check stops cycles, and names missing from depDict are kept but not expanded.
	/// </summary>
	public List<string> allEnabledSdks {
		get {
			List<string> list = new List<string>();
			if (enabledSdks == null)
				return list;

			list.AddRange(enabledSdks);

			bool found = true;
			while (found) {
				found = false;

				// The pass iterates a copy because it appends to list, and changing a List inside
				// its own foreach throws.
				List<string> clone = new List<string>(list.ToArray());
				foreach (string item in clone) {
					if (!SdkDeps.instance.depDict.ContainsKey(item)) {
						continue;
					}

					SdkDeps.Dep dep = SdkDeps.instance.depDict[item];
					foreach (var depItem in dep.deps) {
						if (!list.Contains(depItem)) {
							list.Add(depItem);
							found = true;
						}
					}
				}
			}

			return list;
		}
	}

	public List<string> allEnabledSdkMacros {
		get {
			List<string> ret = new List<string>();
			foreach (string item in SdkEnabler.instance.allEnabledSdks) {
				// For example, foo-bar becomes SDK_FOO_BAR.
				ret.Add("SDK_" + item.ToUpper().Replace('-', '_'));
			}

			return ret;
		}
	}

	public Dictionary<string, object> allVariables {
		get {
			Dictionary<string, object> dict = new Dictionary<string, object>();

			System.Type configType = typeof(SdkEnabler);
			// enabledSdks is skipped by its HideInInspector attribute, [NonSerialized] fields by
			// IsNotSerialized, and any type Utils.IsBasicType rejects by the last check.
			FieldInfo[] infos = configType.GetFields(BindingFlags.Instance | BindingFlags.Public);
			foreach (FieldInfo info in infos) {
				if (info.IsNotSerialized) {
					continue;
				}

				if (info.GetCustomAttributes(typeof(HideInInspector), false).Length > 0) {
					continue;
				}

				if (!Utils.IsBasicType(info.FieldType)) {
					continue;
				}

				dict.Add(info.Name, info.GetValue(SdkEnabler.instance));
			}

			return dict;
		}
	}

	public Dictionary<string, string> allVariableMacros {
		get {
			Dictionary<string, string> ret = new Dictionary<string, string>();

			foreach (KeyValuePair<string, object> kvp in allVariables) {
				string k = string.Empty;
				// Names are split into underscore-separated words while a run of capitals stays
				// together, so KTAppKeyIOS gives KT_App_Key_IOS. Names of one or two characters
				// are kept whole.
				if (kvp.Key.Length <= 2) {
					k = kvp.Key;
				} else {
					int i = 0;
					while (i < kvp.Key.Length - 1) {
						if (i == 0) {
							k += kvp.Key[i];
						} else if (kvp.Key[i] == '_') {
							k += kvp.Key[i];
						} else if (char.IsUpper(kvp.Key[i]) && char.IsLower(kvp.Key[i + 1])) {
							k += k[k.Length - 1] == '_' ? string.Empty : "_";
							k += kvp.Key[i];
						} else if (char.IsLower(kvp.Key[i]) && char.IsUpper(kvp.Key[i + 1])) {
							k += kvp.Key[i];
							k += k[k.Length - 1] == '_' ? string.Empty : "_";
						} else {
							k += kvp.Key[i];
						}

						i++;
					}

					// The last character has no successor, so it gets a separator only when it is
					// a capital after a lowercase letter.
					i = kvp.Key.Length - 1;
					if (kvp.Key[i] == '_') {
						k += "_";
					} else if (char.IsLower(kvp.Key[i - 1]) && char.IsUpper(kvp.Key[i])) {
						k += k[k.Length - 1] == '_' ? string.Empty : "_";
						k += kvp.Key[i];
					} else {
						k += kvp.Key[i];
					}
				}

				// A null value becomes an empty string and a bool becomes 1 or 0.
				string v = kvp.Value == null ? string.Empty : kvp.Value.ToString();
				if (kvp.Value != null && kvp.Value.GetType() == typeof(bool)) {
					v = ((bool)kvp.Value) ? "1" : "0";
				}

				ret.Add("SDK_" + k.ToUpper(), v);
			}

			return ret;
		}
	}
}
} // namespace common
