using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using ZentaTor.LogUtils;

namespace ZentaTor.PhoneEasyTelephonyEngine.AsynchronousModel
{
	/// <summary>
	/// Represents a sequence of AsyncInvokers.
	/// </summary>
	/// <remarks>
	/// Each AsyncInvokerSequence contains a list of AsyncInvokers.
	/// Whenever its Invoke method is called, the first AsyncInvoker
	/// is invoked. Once the AsyncInvoker terminates successfully,
	/// the next one is invoked, etc.
	/// The InvocationTerminated event is fired when the sequence completes
	/// or is aborted.
	/// </remarks>
	public class AsyncInvokerSequence : IAsyncInvokable
	{
		private List<AsyncInvoker> _innerList;
		private bool _isInvoking;
		private string _name;
		private AsyncInvoker _invoker;

		private event EventHandler<AsyncInvocationResultEventArgs> _event;

		/// <summary>
		/// Constructs a new AsyncInvokerSequence.
		/// </summary>
		/// <param name="name">Name of the sequence.</param>
		public AsyncInvokerSequence(string name)
		{
			if (String.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("Sequence must have a name!");
			}
			this._name = name;
			_innerList = new List<AsyncInvoker>();
		}
		
		private string _formatLogMessage(AsyncInvoker invoker, string message)
		{
			return String.Format("Sequence [name: {0}]; current invoker: [name: {1}; termination status: {2}]\nMessage: {3}",
				_name,
				invoker.Invokable.Name,
				invoker.TerminationStatus,
				message
				);
		}
		
		private void _traceMessage(string message)
		{
			ApplicationLog<PeteLogCategories>.WriteEntry(message, LogDetailLevel.Info, PeteLogCategories.Tracing, 1, EventLogEntryType.Information);
		}
    
		/// <summary>Global handler for invoker events.</summary>
		private void _handleInvokerStateChange(object sender, AsyncInvokerStateChangeEventArgs e)
		{
			// Kept in a field so TerminationStatus can report the status of the invoker most
			// recently handled.
			_invoker = sender as AsyncInvoker;
			
			// check if the error is a bug
			if (_invoker == null || !_innerList.Contains(_invoker))
			{
      			// Also thrown for invokers that were never added via Add, since only listed
      			// invokers are wired by this class.
      			throw new Bug("Foreign object has been passed to the handler! sender.ToString(): \""+sender+"\"");
			}
			
			_traceMessage(this._formatLogMessage(_invoker, "State changed to "+_invoker.State));
		
			// check if the invoker terminated
			if (_invoker.State == AsyncInvocationState.Terminated)
			{
				// unregister self
				_invoker.StateChange -= _handleInvokerStateChange;

				// check result of invoker
				if (_invoker.TerminationStatus == AsyncInvokerTerminationStatus.Success)
				{
					// if there are other invokers in line
					int indexOfCurrent = _innerList.IndexOf(_invoker);

					// IndexOf relies on Add rejecting duplicates; the same invoker twice would
					// restart from its first position.
					if (indexOfCurrent == _innerList.Count - 1)
					{
						// the sequence was terminated, the invoker was the last in the list
						
						bool wasSuccessful = _invoker.TerminationStatus == AsyncInvokerTerminationStatus.Success;
          						
						// notify that the invocation has completed successfully.
						if (_event != null) 
						{
							try 
							{
								_traceMessage(this._formatLogMessage(_invoker, "Sequence complete - notifying."));
								// The flag is inverted from the success flag, so false here means
								// the sequence succeeded; wasSuccessful is always true in this
								// branch.
								_event(this, new AsyncInvocationResultEventArgs(!wasSuccessful));
			
								// mark that the sequence is not invoking
								_isInvoking = false;
							} 
							catch (Exception ex) 
							{
								// Listener exceptions are logged and swallowed so they don't
								// escape into the invoker's state-change callback.
								ApplicationLog<PeteLogCategories>.WriteEntry(this._formatLogMessage(_invoker, "Error while firing InvocationTerminated. Error message: " + ex), LogDetailLevel.Problem, PeteLogCategories.Bug, 0, EventLogEntryType.Error);
							}
						}
					}
					else
					{
						// get the next invoker
						_invoker = _innerList[indexOfCurrent+1];

						// Wired before Invoke so a synchronous termination inside Invoke is still
						// observed.
						_invoker.StateChange += _handleInvokerStateChange;
						_traceMessage(this._formatLogMessage(_invoker, "Invoking next item"));
						_invoker.Invoke();
					}
				}
				else
				{
					// notify that the invocation has failed.
					try 
					{
						_traceMessage(this._formatLogMessage(_invoker, "Sequence aborted - notifying."));
						// Not null-checked like the success path, so with no subscribers a
						// NullReferenceException is raised and ends up in the log below.
						_event(this, new AsyncInvocationResultEventArgs(true));
					} 
					catch (Exception ex) 
					{
						ApplicationLog<PeteLogCategories>.WriteEntry(this._formatLogMessage(_invoker, "Error while firing InvocationTerminated. Error message: " + ex), LogDetailLevel.Problem, PeteLogCategories.Bug, 0, EventLogEntryType.Error);
					}
				}
			}
		}
		
		/// <summary>
		/// Adds the item to the seqence.
		/// </summary>
		/// <param name="item">The <see cref="AsyncInvoker"/> object which is to be added.</param>
		/// <exception cref="ArgumentNullException"/>
		/// <exception cref="Bug"/>
		public void Add(AsyncInvoker item)
		{
			if (item == null) 
			{
				throw new ArgumentNullException();
			}
				
			// make sure the item is not invoking
			if (item.State != AsyncInvocationState.Initial)
			{
				// check if the error is a bug
				throw new Bug("Sequence \"" + this._name + "\": item is not in Initial state!");
			}
			
			// make sure we're not invoking
			if (_isInvoking)
			{
				// check if the error is a bug
				throw new Bug("Sequence \"" + this._name + "\": could not add item " + item.Invokable.Name + ". The sequence is already invoking!");
			}
			
			// make sure the item is not already in the sequence
			if (_innerList.Contains(item))
			{
				// check if the error is a bug
				throw new Bug("Sequence \"" + this._name + "\": item is already in the sequence!");
			}
			
			// add the item
			_innerList.Add(item);
			// Item order in the list is the execution order.
			_traceMessage(this._formatLogMessage(item, "Item added to sequence \"" + this._name + "\"."));
		}
		
		/// <summary>Name of the sequence - used for debugging purposes.</summary>
		public string Name
		{			
			get { return this._name; }
		}
		
		/// <summary>
		/// Invokes the sequence.
		/// </summary>
		/// <exception cref="Bug"/>
		public void Invoke()
		{
			// Cleared so TerminationStatus reads Unavailable until the first invoker reports.
			this._invoker = null;
			
			// check if the error is a bug
			if (_innerList.Count == 0)
			{
				throw new Bug("Sequence \"" + this._name + "\" is empty!");
			}
			
			// check if the error is a bug
			if (_isInvoking)
			{
				// _isInvoking is cleared only after a successfully notified completion, so until
				// then a sequence cannot be invoked again.
				throw new Bug("Sequence \"" + this._name + "\" is already invoking!");
			}
			
			// mark that we're invoking
			this._isInvoking = true;
			
			// get the first item
            AsyncInvoker firstInvoker = _innerList[0];
			
			// wire the item so we know when it terminates
			firstInvoker.StateChange += _handleInvokerStateChange;
			
			_traceMessage(this._formatLogMessage(firstInvoker, "Invoking first item in sequence \"" + this._name + "\"."));
			
			// invoke it.
			firstInvoker.Invoke();
		}
		
		/// <summary>
		/// The invocation result - success or failure.
		/// </summary>
		/// <remarks>This property is valid only if invocation has completed.</remarks>
		public AsyncInvokerTerminationStatus TerminationStatus
		{
			// we're not logging those calls...
			get {
				// Null before the first state change, so the sequence reports Unavailable until
				// an invoker has reported.
				if (_invoker == null)
				{
					return AsyncInvokerTerminationStatus.Unavailable;
				}
				else
				{
					return _invoker.TerminationStatus;
				}
			}
		}

		/// <summary>Event which gets fired when the invocation terminates - either with success or failure.</summary>
		public event EventHandler<AsyncInvocationResultEventArgs> InvocationTerminated
		{
			add { _event += value; }
			remove { _event -= value; }
		}
	}
}
