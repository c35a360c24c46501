/*
 * Takes from an ObjectQuery<T> what the DML factory needs: its ObjectContext, the underlying store
 * connection and the names of T's key members. The key names come from the conceptual-model
 * metadata, found by T's full CLR type name. The context and keys are resolved once in the
 * constructor, while StoreConnection is read from the context's connection on each access.
 */
using System.Linq;
using System.Data.Objects;
using System.Data.Metadata.Edm;
using System.Data.EntityClient;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace SolbeVex.Common.Database
{
    public class LinqDmlContext<T>
    {
        public LinqDmlContext(IQueryable<T> queryable)
        {
            var query = queryable as ObjectQuery<T>;
            if (query == null)
                throw new NotSupportedException("A metacontext only works against ObjectQuery<T> not the general IQueryable<T> case");

            SetObjectContext(query.Context);
        }

        public DbConnection StoreConnection
        {
            get
            {
                // The cast throws if the context's connection is not an EntityConnection.
                EntityConnection econnection = (EntityConnection)Context.Connection;
                return econnection.StoreConnection;
            }
        }

        public ObjectContext Context
        {
            get;
            private set;
        }

        public IEnumerable<string> Keys
        {
            get;
            private set;
        }

        private void SetObjectContext(ObjectContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context", "Need an ObjectContext to create MetaContext<T>");

            Context = context;
            workspace = context.MetadataWorkspace;

            // The lookup uses T's full CLR name, so it only matches when the model type has the
            // same full name.
            entityType = workspace.GetItem<EntityType>(typeof(T).FullName, DataSpace.CSpace);

            if (entityType == null)
                throw new NotSupportedException("The ObjectContext provided doesn't support type: " + typeof(T).FullName);

            // ToArray fixes the key list once, so later enumerations do not re-run the projection.
            Keys = entityType.KeyMembers.Select(m => m.Name).ToArray();
        }

        private MetadataWorkspace workspace;
        private EntityType entityType;
    }
}
