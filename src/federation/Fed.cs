using UnityEngine;
using SimpleJSON;

namespace federation
{
	/// <summary>
	/// Main Federation Module.
	/// </summary>
	public class Fed : InstanceTemplate<Fed>
	{
		#region private members
		Auth auth;
		Tracking tracking;
		#endregion private members
		
		#region public interface
		
		/// <summary>
		/// Initialize Fed with my client ID
		/// </summary>
		/// <param name='clientId'>
		/// Client identifier.
		/// </param>
		public void Init (string clientId) {
			// Federation must be initialized before Authorize and CreateSrv use its client id.
			Federation.instance.Init(clientId);
			// Signs in as an anonymous user keyed by the device uuid, with only the TrackingWrite
			// scope.
			auth = Federation.instance.Authorize(UserType.Anonymous, common.Device.uuid, "TrackingWrite");
			tracking = Federation.instance.CreateSrv<Tracking>(auth, Tracking.Create);
		}
		
		/// <summary>
		/// Tracking_s the track.
		/// </summary>
		public void Tracking_Track (string id, JSONClass json) {
			// Init must have run first; before that, tracking is null.
			tracking.Track(id, json);
		}
		
		/// <summary>
		/// Tracking_s the track value.
		/// </summary>
		public void Tracking_TrackValue<T> (string id, T value) {
			// Inside a generic method the call binds to Tracking's generic overload, so numbers are
			// handed to the typed ones here.
			if (value is int i) tracking.TrackValue(id, i);
			else if (value is float f) tracking.TrackValue(id, f);
			else if (value is long l) tracking.TrackValue(id, l);
			else tracking.TrackValue(id, value);
		}

		/// <summary>
		/// Tracking_s the critical.
		/// </summary>
		public void Tracking_Critical (string id, JSONClass json)
		{
			tracking.Critical(id, json);
		}
		#endregion public interface
	}
}
