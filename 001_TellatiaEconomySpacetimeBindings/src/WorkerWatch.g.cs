#nullable enable

#pragma warning disable CS0612

using System;
using System.IO;
using System.Runtime.Serialization;
using System.Collections.Concurrent;
using SpacetimeDB;
using SpacetimeDB.ClientApi;
using SpacetimeDB.Types;

namespace Tellatia.Economy.Spacetime.Bindings
{
    [Type]
    [DataContract]
    public sealed partial class WorkerWatch : IEquatable<WorkerWatch>, SpacetimeDB.BSATN.IStructuralReadWrite
    {
        [DataMember(Name = "id")]
        public ulong Id;
        [DataMember(Name = "worker")]
        public SpacetimeDB.Identity Worker;
        [DataMember(Name = "container_id")]
        public ulong ContainerId;

        public WorkerWatch(
            ulong Id,
            SpacetimeDB.Identity Worker,
            ulong ContainerId
        )
        {
            this.Id = Id;
            this.Worker = Worker;
            this.ContainerId = ContainerId;
        }

        public WorkerWatch()
        {
        }

        object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();

        public override string ToString() => $"WorkerWatch {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, Worker = {SpacetimeDB.BSATN.StringUtil.GenericToString(Worker)}, ContainerId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ContainerId)} }}";

public readonly struct BSATN : SpacetimeDB.BSATN.IReadWrite<WorkerWatch>
{
    internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
    internal static readonly SpacetimeDB.Identity.BSATN WorkerRW = new();
    internal static readonly SpacetimeDB.BSATN.U64 ContainerIdRW = new();

    public WorkerWatch Read(BinaryReader reader)
    {
        var value = new WorkerWatch();
        value.ReadFields(reader);
        return value;
    }

    public void Write(BinaryWriter writer, WorkerWatch value)
    {
        value.WriteFields(writer);
    }

    public SpacetimeDB.BSATN.AlgebraicType.Ref GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) => registrar.RegisterType<WorkerWatch>(_ => new SpacetimeDB.BSATN.AlgebraicType.Product(new SpacetimeDB.BSATN.AggregateElement[]
    {
        new SpacetimeDB.BSATN.AggregateElement(nameof(Id), IdRW.GetAlgebraicType(registrar)),
        new SpacetimeDB.BSATN.AggregateElement(nameof(Worker), WorkerRW.GetAlgebraicType(registrar)),
        new SpacetimeDB.BSATN.AggregateElement(nameof(ContainerId), ContainerIdRW.GetAlgebraicType(registrar)),
    }));

    SpacetimeDB.BSATN.AlgebraicType SpacetimeDB.BSATN.IReadWrite<WorkerWatch>.GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) => GetAlgebraicType(registrar);
}

        public override int GetHashCode()
        {
            int hashCode = Id.GetHashCode();
            hashCode ^= Worker.GetHashCode();
            hashCode ^= ContainerId.GetHashCode();
            return hashCode;
        }

        public bool Equals(WorkerWatch that)
        {
            if (((object)that) == null)
            {
                return false;
            }
            var compareId = Id.Equals(that.Id);
            var compareWorker = Worker.Equals(that.Worker);
            var compareContainerId = ContainerId.Equals(that.ContainerId);
            return
                compareId &&
                compareWorker &&
                compareContainerId;
        }

        public override bool Equals(object that)
        {
            if (that == null)
            {
                return false;
            }
            var that_ = that as WorkerWatch;
            if (((object)that_) == null)
            {
                return false;
            }
            return Equals(that_);
        }

        public static bool operator ==(WorkerWatch this_, WorkerWatch that)
        {
            if ((object)this_ == null || (object)that == null)
            {
                return object.Equals(this_, that);
            }
            return this_.Equals(that);
        }

        public static bool operator !=(WorkerWatch this_, WorkerWatch that)
        {
            if ((object)this_ == null || (object)that == null)
            {
                return !object.Equals(this_, that);
            }
            return !this_.Equals(that);
        }
    }
}
