/// <summary>
/// A lazily made singleton: instance is created with new T() on first use.
/// </summary>
public class InstanceTemplate<T> where T : new()
{
	static T instance_;

	public static T instance
	{
		get
		{
			if (instance_ == null)
				instance_ = new T();
			return instance_;
		}
	}
}
