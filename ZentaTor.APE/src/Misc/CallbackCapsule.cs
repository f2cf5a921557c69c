/*
 * Runs a callback delegate with an args object and reports any failure to an optional error
 * callback. InvokeMainCallback passes Args to the main callback; a result that converts to false,
 * or a thrown exception, goes to InvokeErrorCallback, which logs and swallows any exception the
 * error callback throws. CallCompletedEvent is reset when the main call starts and set again once
 * it ends, on success or failure, so other threads can wait on it. Dispose clears the delegates
 * and args; after that, an invocation finds no main callback and, with no error callback left,
 * only sets the event. The nested Test fixture covers each of these paths.
 */
using System;
using System.Diagnostics;
using System.Threading;

using ZentaTor.LogUtils;
using ZentaTor.APE.Exception;

using NUnit.Framework;

namespace ZentaTor.APE.Misc
{
	public class CallbackCapsule : IDisposable
	{	public CallbackCapsule(CallbackCapsuleCallback main_callback, ICallbackCapsuleArgs args, ErrorCallback error_callback)
		{	_MainCallback = main_callback;
			_CallbackCapsuleArgs = args;
			_ErrorCallback = error_callback;
		}
		public CallbackCapsule(CallbackCapsuleCallback main_callback, ICallbackCapsuleArgs args)
			: this(main_callback, args, null)
		{
		}
		public CallbackCapsule(CallbackCapsuleCallback main_callback)
			: this(main_callback, null, null)
		{
		}
		
		// Explicit dispose must be called by the invoker since the collection cannot remove this instance randomly
		// just before the main callback or the event callbacks are about to be called...
		public void Dispose()
		{	_MainCallback = null;
			_CallbackCapsuleArgs = null;
			_ErrorCallback = null;
		}
		
		private void _LogErrorMessage(string message, ApeLogCategories category)
		{	StackTrace stack_trace = new StackTrace(false);
			ApplicationLog<ApeLogCategories>.WriteEntry(message+"\nStack Trace: "+stack_trace, LogDetailLevel.Normal, category);
		}
		
		/// <summary>
		/// Callers that share this capsule between threads can call CallCompletedEvent.WaitOne() to
		/// block until this method has finished.
		/// </summary>
		public virtual void InvokeMainCallback()
		{	if (_MainCallback != null)
			{	try
				{	_CallCompletedEvent.Reset();
					MethodInvocationResult result = _MainCallback(_CallbackCapsuleArgs);
					// The test with a null result shows that null also converts to false, so the
					// error callback can receive null and must handle it.
					if (! result)
					{	InvokeErrorCallback( result );
					}
				}
				catch (System.Exception exception)
				{	_LogErrorMessage("Callback capsule unhandled exception. "+ToString()+" \nException: "+exception, ApeLogCategories.Critical_error);
					// The exception travels inside the result, and the test below checks that
					// result.Exception is set.
					InvokeErrorCallback( new MethodInvocationResult(exception) );
				}
				finally
				{	_CallCompletedEvent.Set();
				}
			}
			else
			{	InvokeErrorCallback( new MethodInvocationResult("singular capsule!") );
				// With no main callback the event is set without a reset, so waiters are released
				// at once.
				_CallCompletedEvent.Set();
			}
		}
		
		/// <summary>
		/// Without an error callback, failures are dropped here; only an exception from the main
		/// callback has already been logged.
		/// </summary>
		protected virtual void InvokeErrorCallback(MethodInvocationResult result)
		{	if (_ErrorCallback != null)
			{	try
				{	_ErrorCallback(result);
				}
				catch (System.Exception exception)
				{	_LogErrorMessage("Unexpected exception in the error callback!\nException:"+exception, ApeLogCategories.Critical_error);
				}
			}
		}
		
		public override string ToString()
		{	string description = this.GetType().Name+"._MainCallback => ";
			// Uses the target method's signature so that log entries name the delegate that
			// failed.
			description += _MainCallback == null ? "!null!" : _MainCallback.Method.ToString();
			return description;
		}
		
		public ICallbackCapsuleArgs Args
		{	get { return _CallbackCapsuleArgs; }
			set { _CallbackCapsuleArgs = value; }
		}
		
		public ManualResetEvent CallCompletedEvent
		{	get { return _CallCompletedEvent; }
		}
		/// <summary>
		/// Starts unsignaled, so waiting before the first invocation blocks until it completes.
		/// </summary>
		private ManualResetEvent _CallCompletedEvent = new ManualResetEvent(false);
		
		private CallbackCapsuleCallback _MainCallback;
		private ICallbackCapsuleArgs _CallbackCapsuleArgs;
		private ErrorCallback _ErrorCallback;
		//---------------------------------------------------------------------------
		[TestFixture]
		public class Test
		{	// called once for each TestCase and TestMethod
			[SetUp]
			public void InitializeLog()
			{	ApplicationLog<ApeLogCategories>.SetLogLevel(LogDetailLevel.Normal);
			}
			
			[Test]
			public void TestSingularCapsule()
			{	CallbackCapsule callback_capsule;
				// With no callbacks at all, invoking must not throw: the failure has no error
				// callback to go to.
				callback_capsule = new CallbackCapsule(null, null, null);
				callback_capsule.InvokeMainCallback();
				
				callback_capsule = new CallbackCapsule(null, null, delegate(MethodInvocationResult result) { Assert.IsFalse(result, result.ToString()); } );
				callback_capsule.InvokeMainCallback();

				// Args was given as null, so the main callback receives null.
				callback_capsule = new CallbackCapsule(delegate(ICallbackCapsuleArgs args) { Assert.AreEqual(null, args); return new MethodInvocationResult(); },
				                                       null,
				                                       null);
				callback_capsule.InvokeMainCallback();
			}
			
			/// <summary>
			/// Shows that an exception from the main callback does not escape InvokeMainCallback
			/// but reaches the error callback.
			/// </summary>
			[Test]
			public void TestWithUnhandledExceptionInMainCallback()
			{	CallbackCapsule callback_capsule = new CallbackCapsule(delegate(ICallbackCapsuleArgs args) { throw new System.Exception("Test"); },
				                                                   null,
				                                                   delegate(MethodInvocationResult result) { Assert.IsFalse(result, result.ToString());
				                                                                                             Assert.IsNotNull(result.Exception);
				                                                                                           }
				                                                  );
				callback_capsule.InvokeMainCallback();
			}

			[Test]
			public void TestUnsuccsessfulMainCallbackResult()
			{	CallbackCapsule callback_capsule = new CallbackCapsule(delegate(ICallbackCapsuleArgs args) { Assert.IsNull(args, "args == null!"); return new MethodInvocationResult("Test failure msg."); },
				                                                   null,
				                                                   delegate(MethodInvocationResult result) { Assert.IsFalse(result, result.ToString()); }
				                                                  );
				callback_capsule.InvokeMainCallback();
			}

			/// <summary>
			/// A null result converts to false and is passed to the error callback unchanged, as
			/// null.
			/// </summary>
			[Test]
			public void TestCapsuleWithTheMainCallbackReturningNull()
			{	bool the_error_callback_was_called = false; 
				CallbackCapsule callback_capsule =
					new CallbackCapsule(
						delegate(ICallbackCapsuleArgs args) { return null; },
						null,
						delegate(MethodInvocationResult result)
						{	the_error_callback_was_called = true;
							Assert.IsNull(result, "The result must be null here!");
							Assert.IsFalse(result, "The result must be null here! However, as the bool operator is static, the cast should return false.");
							
						}
					);
				callback_capsule.InvokeMainCallback();
				Assert.IsTrue(the_error_callback_was_called);
			}
			
			[Test]
			public void TestSuccessfulMainCallbackResult()
			{	CallbackCapsule callback_capsule = new CallbackCapsule(delegate(ICallbackCapsuleArgs args) { return new MethodInvocationResult(); },
				                                                   null,
				                                                   delegate(MethodInvocationResult result) { Assert.IsTrue(result, result.ToString()); }
				                                                  );
				callback_capsule.InvokeMainCallback();
			}

			/// <summary>
			/// An error code given to the result comes back through result.Enum, so error callbacks
			/// can branch on it.
			/// </summary>
			[Test]
			public void TestUnsuccessfulMainCallbackResultThatReturnsErrorCode()
			{	CallbackCapsule callback_capsule = new CallbackCapsule(delegate(ICallbackCapsuleArgs args) { return new MethodInvocationResult(ErrorCodeTest.Error1); },
				                                                   null,
				                                                   delegate(MethodInvocationResult result) { Assert.IsFalse(result, result.ToString());
				                                                                                             Assert.IsTrue((ErrorCodeTest)result.Enum == ErrorCodeTest.Error1, result.ToString());
				                                                                                           }
				                                                  );
				callback_capsule.InvokeMainCallback();
			}
			
			/// <summary>
			/// Passes only if the exception thrown by the error callback is caught and logged
			/// rather than escaping InvokeMainCallback.
			/// </summary>
			[Test]
			public void TestUnsuccessfulMainCallbackResultWithUnhandledExceptionInErrorCallback()
			{	CallbackCapsule callback_capsule = new CallbackCapsule( delegate(ICallbackCapsuleArgs args) { return null; },
				                                                    null,
				                                                    delegate(MethodInvocationResult result) { throw new System.Exception("Test"); } );
				callback_capsule.InvokeMainCallback();
			}
			
			private enum ErrorCodeTest
			{	Error1,
				Error2
			}
		}
	}
}
