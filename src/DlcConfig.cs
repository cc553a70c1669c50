using UnityEngine;
using common;

public class DlcConfig : ScriptableConfig<DlcConfig>
{
	[SerializeField]
	string version_;

	public static string version
	{
		get { return instance.version_; }
		set
		{
			if (instance.version_ != value)
			{
				instance.version_ = value;
				MarkAsDirty();
			}
		}
	}

	public const int kChunkSize = 1024 * 1024;

	static void MarkAsDirty()
	{
#if UNITY_EDITOR
		UnityEditor.EditorUtility.SetDirty(instance);
#endif
	}

	public DlcConfig()
	{
	}
}
