/*
 * Runs a device backup read: it first runs the init set and then the backup init for the read
 * command, and only if both succeed does it read and send the end call; a failed init ends the
 * command with a localized error and no data. CommandResult pairs an error with returned data.
 */
using System;

namespace Mirorel.KC501.Studio.Core
{
	public class BackupReadCommand : Command
	{
		protected override void OnExecute()
		{
            // Preset so an error message exists even if the localize callback never assigns it.
            string initFailedText = "Init ic failed.";
            Localizer.Localize(m => initFailedText = m.Text("InitICFailed"));

			if (!this.CallInitSet())
			{
				this.PostEnd(new Exception(initFailedText), null);
				return;
			}

			if (!this.CallBackupInit((int)CommandOperationSetting.BackupCommand.Read))
			{
                this.PostEnd(new Exception(initFailedText), null);
				return;
			}

			this.CallRead();

			this.CallEnd((int)CommandOperationSetting.BackupCommand.Read);
		}
	}

	public class CommandResult
	{
		public Exception Error { get; private set; }

		public object Data { get; private set; }

		public CommandResult(Exception error, object data)
		{
			this.Error = error;
			this.Data = data;
		}
	}
}
