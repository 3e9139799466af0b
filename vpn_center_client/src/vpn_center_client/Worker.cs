/*
 * Passes the work, progress and completion handlers to HelperWorker, and shows or hides its waiter
 * through a new ConnectionManager instance created on each call.
 */
using System.ComponentModel;

using it.dratefen.utility;

namespace vpn_center_client
{
	class Worker : HelperWorker
	{
		public Worker(DoWorkEventHandler DoFunction, ProgressChangedEventHandler UpdateFunction, 
			RunWorkerCompletedEventHandler CompleteFunction, bool useUI = true) : 
            base(DoFunction, UpdateFunction, CompleteFunction, useUI)
        {
        }

		public override void ShowWaiter()
		{
			new ConnectionManager().ShowWaiter();
		}
		public override void HideWaiter()
		{
			new ConnectionManager().HideWaiter();
		}
	}
}
