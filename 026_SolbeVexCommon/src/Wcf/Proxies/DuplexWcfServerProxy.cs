namespace SolbeVex.Common.Wcf.Proxies
{
	using System;
	using System.Collections.Generic;
	using System.ServiceModel;

	/// <summary>
	/// The wcf duplex server template
	/// </summary>
	/// <typeparam name="TContract">
	/// The type of the contract between the client-and-server
	/// </typeparam>
	/// <typeparam name="TCallback">
	/// The type of callback it is
	/// </typeparam>
	public class DuplexWcfServerProxy<TContract, TCallback> : WcfServerProxy<TContract>
		where TContract : class
	{
		#region Fields

		/// <summary>
		/// The list of callbacks of all the clients connected to the Wcf Duplex Server
		/// </summary>
		private readonly List<TCallback> callbacks;

		private readonly CallbackChannelComparer<TCallback> comparer = new CallbackChannelComparer<TCallback>();

		/// <summary>
		/// The synchronization object guarding the list of callbacks
		/// </summary>
		protected readonly object syncRoot = new object();

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="DuplexWcfServerProxy{TContract,TCallback}" /> class.
		/// </summary>
		protected DuplexWcfServerProxy()
		{
			this.callbacks = new List<TCallback>();
		}

		#endregion

		#region properties

		/// <summary>
		/// Gets the callbacks.
		/// </summary>
		/// <value>
		/// The callbacks.
		/// </value>
		protected IEnumerable<TCallback> Callbacks
		{
			get
			{
				// The lock is held for the whole enumeration, from the first MoveNext until it
				// finishes or the enumerator is disposed; other threads adding or removing
				// callbacks wait until then.
				lock (this.syncRoot)
				{
					foreach (TCallback callback in this.callbacks)
					{
						yield return callback;
					}
				}
			}
		}

		#endregion

		#region methods

		/// <summary>
		/// Before a Duplex Client, while operating, must add their channel callback to the list of callbacks
		/// so that they may be associated with their connection. This must be done to retain the connection.
		/// </summary>
		protected void AddCallback()
		{
			lock (this.syncRoot)
			{
				// Needs OperationContext.Current, so it works only inside a service operation
				// called by a duplex client.
				this.callbacks.Add(OperationContext.Current.GetCallbackChannel<TCallback>());
			}
		}

		/// <summary>
		/// This is used to remove the callback when the connection is disposed of.
		/// </summary>
		protected void RemoveCallback()
		{
			lock (this.syncRoot)
			{
				// If the caller's channel is not in the list, nothing is removed.
				var callback = OperationContext.Current.GetCallbackChannel<TCallback>();
				this.callbacks.RemoveAll(c => comparer.Equals(c, callback));
			}
		}

		/// <summary>
		/// This is used to call a callback on all callbacks connected to the Duplex Server
		/// </summary>
		/// <param name="action">
		/// The action callback.
		/// </param>
		protected void CallbackAction(Action<TCallback> action)
		{
			this.CallbackAction(this.callbacks, action);
		}

		/// <summary>
		/// This function is a core "Comm Object" function that is called to execute a callback on all the callbacks.
		/// The reason for the list of callbacks and such is to have a way to Abort a connection if keeping it open might
		/// cause an error with the thread.
		/// </summary>
		/// <param name="callbacks">
		/// The callbacks.
		/// </param>
		/// <param name="action">
		/// The action handler callback.
		/// </param>
		protected void CallbackAction(List<TCallback> callbacks, Action<TCallback> action)
		{
			List<TCallback> abortCallbacks;

			lock (this.syncRoot)
			{
				// Snapshot taken under the lock, so client calls run without holding it and a slow
				// client cannot block AddCallback or RemoveCallback.
				abortCallbacks = new List<TCallback>(callbacks);
			}

			// Walks backwards so RemoveAt does not shift entries still to visit. Each success is
			// removed, leaving only the failed callbacks. Example: with A, B and C where only B
			// throws, the copy ends as [B].
			for (int i = abortCallbacks.Count - 1; i >= 0; i--)
			{
				try
				{
					action(abortCallbacks[i]);
					abortCallbacks.RemoveAt(i);
				}
				catch
				{
					// A failed channel is aborted. Errors from Abort itself are ignored so one bad
					// client cannot stop the others from being reached.
					try
					{
						((ICommunicationObject)abortCallbacks[i]).Abort();
					}
					catch
					{
					}
				}
			}

			lock (this.syncRoot)
			{
                // Remove all the callbacks that failed and were aborted
                // so that they can no longer be communicated with
				abortCallbacks.ForEach(callback => callbacks.Remove(callback));
			}
		}

		#endregion
	}
}
