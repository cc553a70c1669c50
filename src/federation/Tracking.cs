/*
 * Queues tracking events in two in-memory lists, critical and normal. On app update each list is
 * serialized to a JSON array, written to a uniquely named file in the persistent tracking
 * directory and posted to the tracking service under the stored auth. A pack file is deleted once
 * the server answers OK or with a client-side error, so any other failure leaves it on disk. On
 * pause both lists are only saved; on resume every saved file is merged, trimmed and sent as one
 * pack. Authorize must run before updates arrive, since OnAppUpdate reads auth.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using SimpleJSON;
using UnityEngine;
using common;
using Object = System.Object;

namespace federation {
	public class Tracking : IAuthorizable {
		struct Stub {
			public string   _event_id;
			public int      _date;
			public UInt64   _log_id;
			public JSONClass content;


			public Stub(string event_id, JSONClass content_) {
				_event_id = event_id;
				_date     = currentTimeStamp;
				_log_id   = MakeId();
				content   = content_;
			}

			public JSONClass ToJson() {
				var jsonHash = new JSONClass();
				// Content keys are copied after the three reserved keys, so a content key with the
				// same name overwrites them.
				jsonHash[kEventId] = _event_id;
				jsonHash[kDate]    = new JSONData(_date);
				jsonHash[kLogId]   = new JSONData(_log_id);
				foreach(var kv in content)
					jsonHash[kv.Key] = kv.Value;
				return jsonHash;
			}
		}


		public const  string scope         = "TrackingWrite";
		private const string func_log      = "log";
		private const string kEventId      = "_event_id";
		private const string kLogId        = "_log_id";
		private const string kDate         = "_date";
		private const string kTrackingDir  = "tracking";
		private const float  kCheckDuration = 60f;
		/// <summary>
		/// More than this many queued normal events forces a send before the interval ends; for
		/// example, 51 queued events trigger one.
		/// </summary>
		private const int kMaxNormalCount = 50;
		private const int kMaxUnsentCount = 1000;

		private Auth auth;
		private float checkTime;
		private List<Stub> criticals = new List<Stub>();
		private List<Stub> normals   = new List<Stub>();

		Uri srv => Eve.instance.GetUrl("Tracking");

		/// <summary>
		/// A failure to create the directory is ignored here, and pack saving then fails on its
		/// own.
		/// </summary>
		private Tracking() {
			try {
				if(!Directory.Exists(trackingPath))
					Directory.CreateDirectory(trackingPath);
			}
			catch(IOException) {}
			CommonApplication.onAppPause  += OnAppPause;
			CommonApplication.onAppUpdate += OnAppUpdate;
		}

		~Tracking() {
			CommonApplication.onAppPause  -= OnAppPause;
			CommonApplication.onAppUpdate -= OnAppUpdate;
		}

		public static Tracking Create() => new Tracking();

		public void Authorize(Auth auth) {
			this.auth = auth;
			auth.AddScope(scope);
		}

		private static int currentTimeStamp => (int)(DateTime.UtcNow - MyTime.origin).TotalSeconds;

		private static UInt64 MakeId() {
			var uintId = SequenceGenerator.GetNextUintInSequence();
			// The upper 32 bits hold the seconds and the lower bits hold a sequence number, so ids
			// sort by time first: second 100 with sequence 7 gives 100 × 2^32 + 7 = 429496729607.
			return ((UInt64)currentTimeStamp << 32) + uintId;
		}

		public void Critical(string id, JSONClass json) {
			// The same lock is taken by the update and pause handlers when they pack this list, so
			// events can be added from other threads.
			lock(criticals)
				criticals.Add(new Stub(id, json));
		}

		public void TrackValue(string id, int value) {
			var hash = new JSONClass();
			hash["value"] = new JSONData(value);
			Track(id, hash);
		}

		public void TrackValue(string id, float value) {
			var hash = new JSONClass();
			hash["value"] = new JSONData(value);
			Track(id, hash);
		}

		public void TrackValue(string id, long value) {
			var hash = new JSONClass();
			hash["value"] = new JSONData(value);
			Track(id, hash);
		}

		public void TrackValue<T>(string id, T value) {
			var hash = new JSONClass();
			// The value is stored as text, not as a number; int, float and long arguments pick the
			// overloads above instead.
			hash["value"] = Convert.ToString(value);
			Track(id, hash);
		}

		public void Track(string id, JSONClass json) {
			lock(normals)
				normals.Add(new Stub(id, json));
		}

		private void Send_(string[] pack) {
			WebRequest.PostWithAuth(
				srv, func_log, auth, new Dictionary<string, Object> {{"logs", pack[1]}},
				(status, code, payload, cookies, headers) => {
					// Any other status, such as a server error, keeps the file so the next resume
					// merge sends it again.
					if(code == HttpStatusCode.OK) {
						DeleteSavedPack(pack);
					} else if(WebRequest.IsClientSideError(code)) {
						//Drop pack
						DeleteSavedPack(pack);
					}
				}
			);
		}

		private static string GeneratePackName() {
			return "t_" + MakeId();
		}

		private static string trackingPath => Path.Combine(Application.persistentDataPath, kTrackingDir);

		private string[] PackAndSaveStubs(List<Stub> stubs) {
			if(stubs.Count > 0) {
				var  pack       = new string[2];
				FileStream stream = null;
				// Up to five names are tried; CreateNew fails if the file exists, and each retry
				// draws a fresh id from MakeId.
				var  i          = 5;
				do {
					--i;
					try {
						pack[0] = GeneratePackName();
						var filepath = Path.Combine(trackingPath, pack[0]);
						stream = new FileStream(filepath, FileMode.CreateNew);
						break;
					}
					catch(IOException) {
						stream = null;
					}
				} while(i > 0);
				if(stream != null) {
					try {
						var jsonArray = new JSONArray();
						foreach(var stub in stubs)
							jsonArray.Add(stub.ToJson());
						// pack[0] is the file name and pack[1] the JSON text that Send_ posts.
						pack[1] = jsonArray.ToString();
						jsonArray.SaveToStream(stream);
						// The list is cleared only after the write succeeds; on any failure the
						// events stay queued and null is returned.
						stubs.Clear();
					}
					catch(Exception) {
						stream.Close();
						stream = null;
						DeleteSavedPack(pack);
						pack = null;
					}

					if(stream != null) {
						stream.Flush();
						stream.Close();
						stream = null;
					}

					return pack;
				}
			}

			return null;
		}

		private void CheckUnsentTrackingLimits(List<Stub> stubs) {
			if(stubs.Count > kMaxUnsentCount) {
				// Log ids grow with time, so the oldest events have the lowest ones.
				var ids = stubs.ConvertAll(stub => stub._log_id);
				ids.Sort();
				// With 1003 events this picks ids[3], dropping the three oldest; ties with that id
				// are all kept.
				var oldestKept = ids[ids.Count - kMaxUnsentCount];
				stubs.RemoveAll(stub => stub._log_id < oldestKept);
			}
		}

		/// <summary>
		/// Merges every saved pack into one new pack. Old files are deleted only once the new pack
		/// is saved, a pack that does not parse among them; an error opening a file abandons the
		/// merge and leaves them in place.
		/// </summary>
		private string[] CombineAllPackedStubs() {
			string[] pack  = null;
			// The list is taken before the merged pack is written, so the deletion below never
			// removes the new file.
			var      files = Directory.GetFiles(trackingPath);
			if(files.Length > 0) {
				try {
					var       stubs  = new List<Stub>();
					FileStream fs     = null;
					foreach(var file in files) {
						fs = new FileStream(file, FileMode.Open);
						// A pack that does not read as an array of events is deleted with the others.
						try {
							var jsonArray = JSONNode.LoadFromStream(fs) as JSONArray;
							foreach(JSONClass item in jsonArray) {
								var event_id = (string)item[kEventId];
								var date     = item[kDate].AsInt;
								var log_id   = item[kLogId].AsUlong;
								var json     = new JSONClass();
								foreach(var kv in item)
									if(kv.Key != kEventId && kv.Key != kDate && kv.Key != kLogId)
										json[kv.Key] = kv.Value;
								// Stubs are built field by field to keep the saved date and log id
								// rather than minting new ones.
								stubs.Add(
                                    new Stub
                                    {
                                        _event_id = event_id,
                                        _log_id   = log_id,
                                        _date     = date,
                                        content   = json,
                                    }
								);
							}
						}
						catch {}

						fs.Close();
					}

					fs = null;

					CheckUnsentTrackingLimits(stubs);

					pack = PackAndSaveStubs(stubs);
					if(pack != null)
						foreach(var file in files)
							try {
								File.Delete(file);
							}
							catch {}
				}
				catch {}
			}

			return pack;
		}

		private void DeleteSavedPack(string[] pack) {
			var path = Path.Combine(trackingPath, pack[0]);
			try {
				File.Delete(path);
			}
			catch(IOException) {}
		}

		private void OnAppUpdate() {
			if(!auth.authorized)
				return;
			string[] pack = null;
			// Critical events are packed and sent on every update that finds any queued.
			lock(criticals) {
				pack = PackAndSaveStubs(criticals);
			}

			if(pack != null) {
				auth.PerformAuthorizedAction(() => Send_(pack), false);
			}
			lock(normals) {
				// checkTime starts at zero, so the first authorized update sends normal events at
				// once and then at most every 60 seconds unless the count limit is passed.
				if(Time.realtimeSinceStartup > checkTime || normals.Count > kMaxNormalCount) {
					checkTime = Time.realtimeSinceStartup + kCheckDuration;
					pack      = PackAndSaveStubs(normals);
					if(pack != null)
						auth.PerformAuthorizedAction(() => Send_(pack), false);
				}
			}
		}

		private void OnAppPause(bool pauseStatus) {
			// Pausing saves both lists to disk without sending, so queued events survive if the
			// process ends while paused.
			if(pauseStatus) {
				lock(criticals)
					PackAndSaveStubs(criticals);
				lock(normals)
					PackAndSaveStubs(normals);
			}
			else {
				// Resuming collects packs left on disk by earlier pauses or failed sends.
				var pack = CombineAllPackedStubs();
				if(pack != null) {
					auth.PerformAuthorizedAction(() => Send_(pack), false);
				}
			}
		}
	}
}
