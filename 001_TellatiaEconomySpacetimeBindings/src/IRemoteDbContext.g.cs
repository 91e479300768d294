#nullable enable

#pragma warning disable CS0612

using System;
using System.Threading;
using System.Collections.Concurrent;
using SpacetimeDB;
using SpacetimeDB.ClientApi;
using SpacetimeDB.Internal;
using SpacetimeDB.Types;
using SpacetimeDB.Internal.TableHandles;
using SpacetimeDB.Internal.ViewHandles;
using SpacetimeDB.BSATN;
using Thread = System.Threading.Thread;

namespace Tellatia.Economy.Spacetime.Bindings
{
    public interface IRemoteDbContext : SpacetimeDB.IDbContext<
        Tellatia.Economy.Spacetime.Bindings.RemoteTables,
        Tellatia.Economy.Spacetime.Bindings.RemoteReducers,
        Tellatia.Economy.Spacetime.Bindings.SubscriptionBuilder,
        Tellatia.Economy.Spacetime.Bindings.RemoteProcedures
    >
    {
        public event Action<Tellatia.Economy.Spacetime.Bindings.ReducerEventContext, Exception>? OnUnhandledReducerError;
    }
}
