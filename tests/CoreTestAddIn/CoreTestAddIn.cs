using System;
using System.AddIn;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000;
using SolbeVex.Component.Server.AddIn.AddInViews.V2000.Data;

namespace CoreTestAddIn
{
    /// <summary>
    /// A server add-in for the core's tests, at a version the Station Manager loads (4 or above): once
    /// started it announces the client add-in CoreTestAddInUI for ALREDOR-Client-Users.
    /// </summary>
    [AddIn("CoreTestAddIn", Version = "4.0.0", Publisher = "SolbeVex", Description = "Core test add-in")]
    public class CoreTestAddIn : ServerAddInBase
    {
        private Uri packageSource;

        public override Guid InstanceId { get; protected set; }

        public override bool IsSupplierOfMountsState { get; protected set; }

        public override void Initialize(ServerHostView serverView, Guid id, Uri packageSource)
        {
            InstanceId = id;
            this.packageSource = packageSource;
        }

        public override void Start()
        {
            RaiseClientAddInAdded(new ClientAddInInfoEventArgs(new ClientAddInInfo(InstanceId, "CoreTestAddInUI", new Version(4, 0, 0), packageSource, new[] { "ALREDOR-Client-Users" })));
            RaiseHeartbeat(new AddInStatusEventArgs(AddInStatus.Healthy));
        }

        public override void Stop()
        {
        }

        public override string[] GetLogFiles(DateTime start, DateTime end)
        {
            return new string[0];
        }
    }
}
