using System;

using Microsoft.Office.Interop.Outlook;

namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
	/// <summary>
	/// State object to store the method context of an object we created in a separate thread.
	/// 
	/// MSDN gives no indication what thread context of the Application object represents.
	/// The assumption is that it runs in the GUI thread, and execution only occurs there via
	/// the message pump.
	/// 
	/// Regardless of that, we use this at the end of each thread.  If the application is still
	/// running, it still provides value regardless.
	/// </summary>
	public class AdvancedSearchCallback
	{

		/// <summary>
		/// Only a search whose Tag equals this value is treated as ours; completions of other
		/// searches are ignored.
		/// </summary>
		private string _Tag;
		private ApplicationClass _Outlook;
		private AdvancedSearchStateObject _State;
		//
		// Advanced Search related events:
		//	AdvancedSearchComplete
		//	AdvancedSearchStopped
		//
		private ApplicationEvents_10_AdvancedSearchCompleteEventHandler _CompleteHandler;
		private ApplicationEvents_10_AdvancedSearchStoppedEventHandler _StoppedHandler;

		private bool _Finished = false;
		private Results _Results = null;

		/// <summary>
		/// Hooks both events before the caller starts the search, so that no notification is missed.
		/// </summary>
		public AdvancedSearchCallback(ApplicationClass outlook, string tag, AdvancedSearchStateObject state)
		{
			_Outlook = outlook;
			_Tag = tag;
			_State = state;
			_CompleteHandler = new ApplicationEvents_10_AdvancedSearchCompleteEventHandler(AdvancedSearchDone);
			_StoppedHandler = new ApplicationEvents_10_AdvancedSearchStoppedEventHandler(AdvancedSearchDone);
			_Outlook.AdvancedSearchComplete += _CompleteHandler;
			_Outlook.AdvancedSearchStopped += _StoppedHandler;
		}

		/// <summary>
		/// Handles both completed and stopped searches. Results are kept, and the shared count is
		/// decremented under the state lock, from the first notification only.
		/// </summary>
		protected void AdvancedSearchDone(Search SearchObject)
		{
			if (SearchObject.Tag.Equals(_Tag))
			{
				lock (_State) {
					if (!this._Finished)
					{
						_Results = SearchObject.Results;
						this._State.ThreadFinished();
					}
					this._Finished = true;
				}
			}
		}

		/// <summary>
		/// Call when the search could not be launched, so that the shared count still drops and
		/// waiters are not held up.
		/// </summary>
		public void WasNotStarted()
		{
			lock (_State)
			{
				if (!this._Finished)
					this._State.ThreadFinished();
				this._Finished = true;
			}
		}

		/// <summary>
		/// Detaches both handlers before clearing state, so that a late event cannot store results
		/// after shutdown.
		/// </summary>
		public void Shutdown()
		{
			_Outlook.AdvancedSearchComplete -= _CompleteHandler;
			_Outlook.AdvancedSearchStopped -= _StoppedHandler;
			lock (_State)
			{
				_Finished = true;
				_Results = null;
				_Outlook = null;
			}
		}

		public bool Finished
		{
			get
			{
				return _Finished;
			}
			set
			{
				_Finished = value;
			}
		}

		public Results Results
		{
			get
			{
				 return _Results;
			}
			set
			{
				_Results = value;
			}
		}
	}
}
