using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class Toast : MonoBehaviour {
	private Image background;
	private Text text;
	public float minAlpha;
	public float maxAlpha;
	public float fadeSpeed;
	public float showTime;
	private float showedTime;
	private bool keep;

	private State state;
	enum State {
		FADE_IN,
		SHOW,
		FADE_OUT
	}

	// The toast is built in code: a parent, under it the Image and the Toast, under that the Text.
	public static void Show(string msg, bool keep = false) {
		var parent = new GameObject("Toast");
		var panel = new GameObject("ToastPanel");
		panel.transform.parent = parent.transform;
		panel.AddComponent<Image>();
		var label = new GameObject("ToastText");
		label.transform.parent = panel.transform;
		label.AddComponent<Text>().text = msg;

		// Added last, since its Awake looks up the Image and the Text.
		var toast = panel.AddComponent<Toast>();
		toast.minAlpha = 0f;
		toast.maxAlpha = 1f;
		toast.fadeSpeed = 4f;
		toast.showTime = 2f;
		toast.keep = keep;
	}

	void Awake() {
		background = GetComponent<Image>();
		text = GetComponentInChildren<Text>();
	}

	// Use this for initialization
	void Start() {
		// The toast starts at minAlpha; state defaults to FADE_IN, so it fades in first.
		SetAlpha(minAlpha);
	}
	
	// Update is called once per frame
	void Update() {
		switch (state) {
		case State.FADE_IN:
			// Lerp slows as it nears the target, so the 0.1 margin ends the fade.
			if (maxAlpha - GetAlpha() > 0.1f) {
				float a = Mathf.Lerp(GetAlpha(), maxAlpha, Time.deltaTime * fadeSpeed);
				SetAlpha(a);
			} else {
				this.state = State.SHOW;
			}
			break;
		case State.SHOW:
			this.showedTime += Time.deltaTime;
			// With keep set, the toast stays shown until destroyed elsewhere.
			if (this.showedTime >= this.showTime && !keep) {
				this.state = State.FADE_OUT;
			}
			break;
		case State.FADE_OUT:
			if (GetAlpha() - minAlpha > 0.1f) {
				float a = Mathf.Lerp(GetAlpha(), minAlpha, Time.deltaTime * fadeSpeed);
				SetAlpha(a);
			} else {
				// Destroys the parent, so the toast must sit under its own parent object.
				GameObject.Destroy(gameObject.transform.parent.gameObject);
			}
			break;
		}
	}

	private void SetAlpha(float a) {
		var col = background.color;
		col.a = a;
		background.color = col;

		col = text.color;
		col.a = a;
		text.color = col;
	}

	private float GetAlpha() {
		return background.color.a;
	}
}
