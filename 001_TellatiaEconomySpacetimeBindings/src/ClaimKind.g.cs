#nullable enable

#pragma warning disable CS0612

using System;
using System.Collections.Concurrent;
using SpacetimeDB;
using SpacetimeDB.ClientApi;
using SpacetimeDB.Types;

namespace Tellatia.Economy.Spacetime.Bindings
{
    [Type]
    public enum ClaimKind
    {
        Outpost,
        Settlement,
    }
}
