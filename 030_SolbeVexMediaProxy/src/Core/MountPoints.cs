using System;
using System.Collections;
using System.Collections.Generic;
using SolbeVex.Common.Logging.Logger;
using SolbeVex.Common.Threading;

namespace SolbeVex.MediaProxy.Core
{
	/// <summary>
	/// Represents a collection of mount points.
	/// </summary>
	public class MountPoints : System.Collections.CollectionBase
	{
		#region Constructors

		/// <summary>
		/// A ReaderWriterLock guards List. Reads take reader locks and mutations take writer locks.
		/// </summary>
		public MountPoints()
		{
			// This property hides CollectionBase's ICollection.SyncRoot with a lock object. Code
			// using the interface gets the base object, not this lock.
			this.SyncRoot = new System.Threading.ReaderWriterLock();
			// A NullLogger default means OnInsertComplete can always derive a logger, even if none
			// is set.
			this.Logger = new NullLogger();
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets a logger instance able to log messages to a log file or console.
		/// </summary>
		public ILogger Logger { get; set; }

		/// <summary>
		/// Gets the reader writer lock object used to synchronize access to the collection.
		/// </summary>
		public System.Threading.ReaderWriterLock SyncRoot { get; private set; }

		/// <summary>
		/// Gets the <see cref="MountPoint"/> at the specified index.
		/// </summary>
		public MountPoint this[int Index]
		{
			get
			{
				using (ReaderLock rl = new ReaderLock(this.SyncRoot))
					return (MountPoint)List[Index];
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// Adds a new mount point.
		/// </summary>
		/// <param name="mount">A new mount point.</param>
		public void Add(MountPoint mount)
		{
			using (WriterLock wl = new WriterLock(this.SyncRoot))
				this.List.Add(mount);
		}

		/// <summary>
		/// Removes the specified mount point.
		/// </summary>
		/// <param name="mount">A mount to remove</param>
		public void Remove(MountPoint mount)
		{
			using (WriterLock wl = new WriterLock(this.SyncRoot))
				this.List.Remove(mount);
		}

		/// <summary>
		/// Removes the mount point with the specified name.
		/// </summary>
		/// <param name="mountName">The name of a mount.</param>
		public void Remove(string mountName)
		{
			// Enumerating goes through GetEnumerator, which holds a reader lock. Calling Remove,
			// which needs the writer lock, while still iterating may deadlock or throw depending
			// on ReaderWriterLock upgrade rules, so the match is removed after iteration ends.
			MountPoint found = null;
			foreach (MountPoint mount in this)
				if (mount.Name.ToLower().Trim() == mountName.ToLower().Trim())
				{
					found = mount;
					break;
				}
			if (found != null)
				this.Remove(found);
		}

		/// <summary>
		/// Determines whether or not this collection contains a mount point with the specified name.
		/// </summary>
		/// <param name="mountName">The name of a mount to check for existance.</param>
		/// <returns>True if the mount exists, false otherwise.</returns>
		public bool Contains(string mountName)
		{
			return (this.Find(mountName) != null);
		}

		/// <summary>
		/// Verify if the mount with the specified mount ID exists
		/// </summary>
		/// <param name="mountId"></param>
		/// <returns>True if the mount exists, false otherwise.</returns>
		public bool Contains(int mountId)
		{
			return Find(mountId) != null;
		}

		/// <summary>
		/// Finds a mount point with the specified name.
		/// </summary>
		/// <param name="mountName">The name of the specified mount point.</param>
		/// <returns>The mount point if it exists, null otherwise.</returns>
		public MountPoint Find(string mountName)
		{
			// The first mount whose name matches ignoring case and surrounding whitespace wins, so
			// duplicate names hide later entries. Returns null when nothing matches, including on
			// an empty collection.
			foreach (MountPoint mount in this)
				if (mount.Name.ToLower().Trim() == mountName.ToLower().Trim())
					return mount;

			return null;
		}

		public MountPoint Find(int mountId)
		{
			// Returns the first mount with this Id; Ids are not checked for uniqueness on Add.
			foreach (MountPoint mount in this)
				if (mount.Id == mountId)
					return mount;

			return null;
		}

		/// <summary>
		/// Gets an enumerator used to iterate through this list.
		/// </summary>
		/// <returns>An enumerator used to iterate through this list.</returns>
		public System.Collections.IEnumerator GetEnumerator()
		{
			// The reader lock is held for the whole iteration and released only when the
			// enumeration ends or is disposed. An abandoned, undisposed enumerator keeps the lock.
			using (ReaderLock rl = new ReaderLock(this.SyncRoot))
				foreach (MountPoint mount in this.List)
					yield return mount;
		}

		/// <summary>
		/// Clears the underlying collection.
		/// </summary>
		public new void Clear()
		{
			// base.Clear raises OnClear and OnClearComplete, not OnRemoveComplete, so the mounts are
			// removed one by one, and each is unsubscribed, reported and disposed.
			using (WriterLock wl = new WriterLock(this.SyncRoot))
			{
				while (this.List.Count > 0)
					this.List.RemoveAt(this.List.Count - 1);
			}
		}
		#endregion

		#region Events

		/// <summary>
		/// Runs inside Add's writer lock. The mount gets a child logger, which replaces its own
		/// logger, and its events are relayed through this collection. Handlers of MountAdded run
		/// while the writer lock is held.
		/// </summary>
		protected override void OnInsertComplete(int index, object value)
		{
			MountPoint mount = value as MountPoint;
			mount.Logger = this.Logger.GetLogger(mount);
			mount.MountModified += new Action<MountPoint>(OnMountModified);
			mount.MountStarted += new Action<MountPoint, DateTime>(OnMountStarted);
			mount.MountStopped += new Action<MountPoint, DateTime>(OnMountStopped);
			FireMountAdded(mount);
		}

		/// <summary>
		/// Runs inside Remove's writer lock. After detaching and notifying, the collection disposes
		/// the mount, so it must not be reused after removal.
		/// </summary>
		protected override void OnRemoveComplete(int index, object value)
		{
			MountPoint mount = value as MountPoint;
			mount.MountModified -= new Action<MountPoint>(OnMountModified);
			mount.MountStarted -= new Action<MountPoint, DateTime>(OnMountStarted);
			mount.MountStopped -= new Action<MountPoint, DateTime>(OnMountStopped);
			FireMountRemoved(mount);
			mount.Dispose();
		}

		/// <summary>
		/// Replacing an item via the base indexer is handled as a removal followed by an insertion,
		/// so the old mount is disposed.
		/// </summary>
		protected override void OnSetComplete(int index, object oldValue, object newValue)
		{
			OnRemoveComplete(index, oldValue);
			OnInsertComplete(index, newValue);
		}

		void OnMountStarted(MountPoint mount, DateTime startTime)
		{
			MountStarted(mount, startTime);
		}

		void OnMountStopped(MountPoint mount, DateTime stopTime)
		{
			MountStopped(mount, stopTime);
		}
		#endregion

		#region Event Handler Fire Method's

		void FireMountAdded(MountPoint mount)
		{
			MountAdded(mount);
		}

		void OnMountModified(MountPoint mount)
		{
			MountModified(mount);
		}

		void FireMountRemoved(MountPoint mount)
		{
			MountRemoved(mount);
		}
		#endregion

		#region Event Handler Delegate's

		/// <summary>
		/// Represents a delegate for the MountConnected event.
		/// </summary>
		public delegate void MountConnectedEventHandler(MountPoint mount);

		/// <summary>
		/// Represents a delegate for the MountDisconnected event.
		/// </summary>
		public delegate void MountDisconnectedEventHandler(MountPoint mount);

		/// <summary>
		/// Represents a delegate for the MountAdded event.
		/// </summary>
		public delegate void MountAddedEventHandler(MountPoint mount);

		/// <summary>
		/// Represents a delegate for the MountRemoved event.
		/// </summary>
		public delegate void MountRemovedEventHandler(MountPoint mount);

		/// <summary>
		/// Represents a delegate for the MountModified event.
		/// </summary>
		public delegate void MountModifiedEventHandler(MountPoint mount);

		/// <summary>
		/// Represents a delegate for the MountStarted event.
		/// </summary>
		public delegate void MountStartedEventHandler(MountPoint mount, DateTime startTime);

		/// <summary>
		/// Represents a delegate for the MountStopped event.
		/// </summary>
		public delegate void MountStoppedEventHandler(MountPoint mount, DateTime stopTime);
		#endregion

		#region Events Declaration
		public event MountRemovedEventHandler MountRemoved = (a) => { };

		/// <summary>
		/// Occurs when the mount gets started.
		/// </summary>
		public event MountStartedEventHandler MountStarted = (a, b) => { };

		/// <summary>
		/// Occurs when the mount gets stopped.
		/// </summary>
		public event MountStoppedEventHandler MountStopped = (a, b) => { };

		/// <summary>
		/// Occurs when the mount gets added.
		/// </summary>
		public event MountAddedEventHandler MountAdded = (a) => { };

		/// <summary>
		/// Occurs when the mount gets updated and needs to get saved.
		/// </summary>
		public event MountModifiedEventHandler MountModified = (a) => { };
		#endregion
	}
}
