namespace Wave
{
	/// <summary>
	/// Receives the status and error texts of the key-transfer engine.
	/// </summary>
	public interface IStatusHandler
	{
		void SetStatus(string s);
		void SetError(string s);
	}
}
