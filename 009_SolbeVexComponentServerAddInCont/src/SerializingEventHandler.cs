/*
 * Wraps an event handler in a MarshalByRefObject, so OnEvent can be subscribed across a remoting
 * boundary and called back by reference.
 */
namespace SolbeVex.Component.Server.AddIn.Contracts
{
    using System;

    [Serializable]
    public class SerializingEventHandler<T> : MarshalByRefObject
        where T : EventArgs
    {
        [NonSerialized]
        private EventHandler<T> handler;

        public SerializingEventHandler(EventHandler<T> handler)
        {
            this.handler = handler;
        }

        public override object InitializeLifetimeService()
        {
            object lease = base.InitializeLifetimeService();
            if (lease != null)
            {
                var sponsor = (System.Runtime.Remoting.Lifetime.ILease)lease;
                // A zero initial lease time makes the lease infinite, so the remoting runtime
                // never releases this handler.
                sponsor.InitialLeaseTime = TimeSpan.Zero;
            }

            return lease;
        }

        public void OnEvent(object sender, T args)
        {
            this.handler.Invoke(sender, args);
        }
    }
}
