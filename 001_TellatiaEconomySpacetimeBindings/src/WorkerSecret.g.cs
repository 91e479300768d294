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
    public sealed partial class WorkerSecret : IEquatable<WorkerSecret>, SpacetimeDB.BSATN.IStructuralReadWrite
    {
        [DataMember(Name = "id")]
        public uint Id;
        [DataMember(Name = "sha_256_hex")]
        public string Sha256Hex;

        public WorkerSecret(
            uint Id,
            string Sha256Hex
        )
        {
            this.Id = Id;
            this.Sha256Hex = Sha256Hex;
        }

        public WorkerSecret()
        {
            this.Sha256Hex = "";
        }

        object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();

        public override string ToString() => $"WorkerSecret {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, Sha256Hex = {SpacetimeDB.BSATN.StringUtil.GenericToString(Sha256Hex)} }}";

public readonly struct BSATN : SpacetimeDB.BSATN.IReadWrite<WorkerSecret>
{
    internal static readonly SpacetimeDB.BSATN.U32 IdRW = new();
    internal static readonly SpacetimeDB.BSATN.String Sha256HexRW = new();

    public WorkerSecret Read(BinaryReader reader)
    {
        var value = new WorkerSecret();
        value.ReadFields(reader);
        return value;
    }

    public void Write(BinaryWriter writer, WorkerSecret value)
    {
        value.WriteFields(writer);
    }

    public SpacetimeDB.BSATN.AlgebraicType.Ref GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) => registrar.RegisterType<WorkerSecret>(_ => new SpacetimeDB.BSATN.AlgebraicType.Product(new SpacetimeDB.BSATN.AggregateElement[]
    {
        new SpacetimeDB.BSATN.AggregateElement(nameof(Id), IdRW.GetAlgebraicType(registrar)),
        new SpacetimeDB.BSATN.AggregateElement(nameof(Sha256Hex), Sha256HexRW.GetAlgebraicType(registrar)),
    }));

    SpacetimeDB.BSATN.AlgebraicType SpacetimeDB.BSATN.IReadWrite<WorkerSecret>.GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) => GetAlgebraicType(registrar);
}

        public override int GetHashCode()
        {
            int hashCode = Id.GetHashCode();
            hashCode ^= (Sha256Hex == null ? 0 : Sha256Hex.GetHashCode());
            return hashCode;
        }

        public bool Equals(WorkerSecret that)
        {
            if (((object)that) == null)
            {
                return false;
            }
            var compareId = Id.Equals(that.Id);
            var compareSha256Hex = Sha256Hex == null ? that.Sha256Hex == null : Sha256Hex.Equals(that.Sha256Hex);
            return
                compareId &&
                compareSha256Hex;
        }

        public override bool Equals(object that)
        {
            if (that == null)
            {
                return false;
            }
            var that_ = that as WorkerSecret;
            if (((object)that_) == null)
            {
                return false;
            }
            return Equals(that_);
        }

        public static bool operator ==(WorkerSecret this_, WorkerSecret that)
        {
            if ((object)this_ == null || (object)that == null)
            {
                return object.Equals(this_, that);
            }
            return this_.Equals(that);
        }

        public static bool operator !=(WorkerSecret this_, WorkerSecret that)
        {
            if ((object)this_ == null || (object)that == null)
            {
                return !object.Equals(this_, that);
            }
            return !this_.Equals(that);
        }
    }
}
