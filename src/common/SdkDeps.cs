/*
 * Keeps SDK dependency records in a shared config as a list and exposes them as a dictionary keyed
 * by SDK name; reads and writes copy each record, so edits to a returned dictionary reach the list
 * only when assigned back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace common {
	public class SdkDeps : ScriptableConfig<SdkDeps> {
		public List<Dep> depList;

		public Dictionary<string, Dep> depDict {
			get {
				Dictionary<string, Dep> dict = new Dictionary<string, Dep>();
				if (depList != null) {
					foreach (var item in depList) {
						// Dictionary.Add throws if two records share an sdk name.
						dict.Add(item.sdk, item.Clone());
					}
				}
				return dict;
			}
			set {
				if (depList == null) {
					depList = new List<Dep>();
				}
				depList.Clear();
				foreach (var item in value) {
					depList.Add(item.Value.Clone());
				}
			}
		}

		protected override bool isCommon { get { return true; } }

		[Serializable]
		public class Dep {
			public string sdk;
			public List<string> deps;

			public Dep(string sdk) {
				this.sdk = sdk;
				deps = new List<string>();
			}

			public Dep Clone() {
				return new Dep(sdk) { deps = new List<string>(deps.ToArray()) };
			}
		}
	}
}
