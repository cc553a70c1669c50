// Stand-in for Unity's engine (UnityEngine), which these machines lack: asset bundles. A bundle
// file here is a zip archive whose entry names are the asset paths; each asset loads as a
// TextAsset of its entry.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public class AssetBundle : Object
	{
		static List<AssetBundle> loaded = new List<AssetBundle>();
		Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();

		public static AssetBundle LoadFromFile(string path)
		{
			try
			{
				var bundle = new AssetBundle { name = path };
				using (var zip = ZipFile.OpenRead(path))
				{
					foreach (var entry in zip.Entries)
					{
						using (var stream = entry.Open())
						using (var memory = new MemoryStream())
						{
							stream.CopyTo(memory);
							bundle.entries[entry.FullName] = memory.ToArray();
						}
					}
				}
				loaded.Add(bundle);
				return bundle;
			}
			catch (IOException)
			{
				return null;
			}
			catch (InvalidDataException)
			{
				return null;
			}
		}

		public static AssetBundleCreateRequest LoadFromFileAsync(string path)
		{
			return new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
		}

		public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
		{
			return loaded.ToArray();
		}

		public string[] GetAllAssetNames()
		{
			return new List<string>(entries.Keys).ToArray();
		}

		public Object LoadAsset(string name)
		{
			byte[] bytes;
			if (name != null && entries.TryGetValue(name, out bytes))
			{
				return new TextAsset(name, bytes);
			}
			return null;
		}

		public T LoadAsset<T>(string name) where T : Object
		{
			return LoadAsset(name) as T;
		}

		public T[] LoadAssetWithSubAssets<T>(string name) where T : Object
		{
			var asset = LoadAsset<T>(name);
			return asset != null ? new T[] { asset } : new T[0];
		}

		public AssetBundleRequest LoadAssetAsync(string name)
		{
			return new AssetBundleRequest(LoadAsset(name));
		}

		public void Unload(bool unloadAllLoadedObjects)
		{
			entries.Clear();
			loaded.Remove(this);
		}
	}

	// A bundle's creation and an asset load complete on the next frame, so each can be seen in flight.
	public class AssetBundleCreateRequest
	{
		int frame = Time.frameCount;

		public AssetBundle assetBundle { get; internal set; }

		public bool isDone { get { return Time.frameCount > frame; } }
	}

	public class AssetBundleRequest
	{
		Object asset_;
		int frame = Time.frameCount;

		internal AssetBundleRequest(Object asset)
		{
			asset_ = asset;
		}

		public bool isDone { get { return Time.frameCount > frame; } }

		public Object asset { get { return isDone ? asset_ : null; } }
	}
}
