namespace Pelvevel.Diff.ProgressStatus
{
	/// <summary>
	/// The caller's progress display: one status text and one step per category.
	/// </summary>
	public interface IProgressStatus
	{
		void UpdateStatus(string newStatus);
		void OneStep();
	}

	/// <summary>
	/// Tells a progress display how many steps to expect.
	/// </summary>
	public interface IProgressStatusSetup
	{
		int GetNumberSteps();
	}
}
