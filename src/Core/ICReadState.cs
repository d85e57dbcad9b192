namespace Mirorel.KC501.Studio.Core
{
	/// <summary>
	/// Progress payload handed to SwitchState; Progress is 0 on failure and 100 after a successful
	/// copy.
	/// </summary>
	public class ICReadState
	{
		public StateBuffer Data
		{
			get;
			set;
		}

		public int Progress
		{
			get;
			set;
		}

		public ICProcessParameter Parameter
		{
			get;
			set;
		}
	}
}
