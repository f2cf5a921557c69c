/*
 * Counts outstanding workers and signals a manual-reset event once the count reaches zero; a count
 * of zero or less at construction signals it at once. WaitForThreads blocks at most one second per
 * call.
 */
using System.Threading;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
	public class AdvancedSearchStateObject
	{
		private int _ThreadCount;
		private ManualResetEvent _FinishEvent;

		public AdvancedSearchStateObject(int count)
		{
			_ThreadCount = count;
			_FinishEvent = new ManualResetEvent(false);
			if (ThreadCount > 0)
			{
				_FinishEvent.Reset();
			}
			else
			{
				_FinishEvent.Set();
			}
		}

		public void ThreadFinished()
		{
			lock (this)
			{
				_ThreadCount--;
				if (_ThreadCount <= 0)
				{
					_FinishEvent.Set();
				}
			}
		}

		public void WaitForThreads()
		{
			bool fWait = false;
			lock (this)
			{
				fWait = ThreadCount > 0;
			}
			if (fWait)
			{
				_FinishEvent.WaitOne(1000, false);
			}
			lock (this)
			{
				// Re-arms the event while work remains, so the next wait blocks again.
				if (_ThreadCount > 0)
				{
					_FinishEvent.Reset();
				}
			}
		}

		public int ThreadCount
		{
			get
			{
				return _ThreadCount;
			}
		}
	}
}
