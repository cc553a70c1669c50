/*
 * Lowers the app's target frame rate while the user is idle. Touch events push a cooldown deadline
 * forward, and each app update sets the frame rate between the idle and active rates by how much
 * of the cooldown remains. Start and Stop decide from when this control applies.
 */
using UnityEngine;
using common;

namespace common {

public class FPSController {
	private float coolDown;
	private int FPS_WithUserAction = 30;
	private int FPS_WithoutUserAction = 12;
	private float FPS_UserActionCoolDownTime = 20.0f;
	/// <summary>
	/// float.MaxValue keeps frame control off until Start or a timed Stop sets a reachable time.
	/// </summary>
	private float timeStartControl = float.MaxValue;

	public FPSController() {
		InstanceTemplate<STouchPad>.instance.OnTouchStart += OnTouch;
		InstanceTemplate<STouchPad>.instance.OnTouchMove += OnTouch;
		InstanceTemplate<STouchPad>.instance.OnTouchUp += OnTouch;
		CommonApplication.onAppUpdate += OnAppUpdate;
		Application.targetFrameRate = FPS_WithUserAction;
	}

	~FPSController() {
		InstanceTemplate<STouchPad>.instance.OnTouchStart -= OnTouch;
		InstanceTemplate<STouchPad>.instance.OnTouchMove -= OnTouch;
		InstanceTemplate<STouchPad>.instance.OnTouchUp -= OnTouch;
		CommonApplication.onAppUpdate -= OnAppUpdate;
	}

	public void Start(float coolDownTime = 20.0f, int maxFps = 30, int minFps = 12) {
		FPS_UserActionCoolDownTime = coolDownTime;
		FPS_WithUserAction = maxFps;
		FPS_WithoutUserAction = minFps;
		// Zero enables control at once. Since coolDown starts at 0, the rate falls to the idle
		// value until the first touch.
		timeStartControl = 0.0f;
	}

	/// <summary>
	/// Pins the rate at the active value and resumes automatic control after restartAfter seconds.
	/// float.MaxValue disables it until Start is called again.
	/// </summary>
	public void Stop(float restartAfter = 30f) {
		if(restartAfter == float.MaxValue)
			timeStartControl = float.MaxValue;
		else
			timeStartControl = Time.realtimeSinceStartup + restartAfter;
		Application.targetFrameRate = FPS_WithUserAction;
	}

	private void OnTouch(STouch touch) {
		coolDown = Time.realtimeSinceStartup + FPS_UserActionCoolDownTime;
	}

	private void OnAppUpdate() {
		FPS.Update();
		// The fraction of cooldown left picks the rate. With a 20 s cooldown, 30 and 12 fps, and
		// 10 s left, the fraction is 0.5, giving 21 fps. Once the deadline passes, the fraction is
		// clamped to 0, giving 12.
		if(Time.realtimeSinceStartup > timeStartControl)
			Application.targetFrameRate = Mathf.RoundToInt(Mathf.Lerp(FPS_WithoutUserAction, FPS_WithUserAction, Mathf.Clamp01((coolDown-Time.realtimeSinceStartup)/FPS_UserActionCoolDownTime)));
	}
}

} // namespace common
