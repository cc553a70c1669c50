namespace federation {
	public enum UserType {
		Anonymous
	}

	public enum Platform {
		Android,
		iOS
	}

	public enum Channel {
		GooglePlay,
		AppStore
	}

	/// <summary>
	/// A service that makes its calls with a signed-in Auth.
	/// </summary>
	public interface IAuthorizable {
		void Authorize(Auth auth);
	}
}
