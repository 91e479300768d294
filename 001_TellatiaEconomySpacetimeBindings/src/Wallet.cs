// The worker_wallets row of the client bindings: its generated file was missing, so it is written by hand in their style.

#nullable enable

using System;
using System.Runtime.Serialization;
using SpacetimeDB;

namespace Tellatia.Economy.Spacetime.Bindings
{
    [SpacetimeDB.Type]
    [DataContract]
    public sealed partial class Wallet : IEquatable<Wallet>, SpacetimeDB.BSATN.IStructuralReadWrite
    {
        /// <summary>
        /// The DataMember names set the snake_case field names used for data-contract
        /// serialization; the C# field names are kept for the algebraic type below.
        /// </summary>
        [DataMember(Name = "owner_key")]
        public string OwnerKey;
        [DataMember(Name = "credits")]
        public long Credits;

        public Wallet(
            string OwnerKey,
            long Credits
        )
        {
            this.OwnerKey = OwnerKey;
            this.Credits = Credits;
        }

        /// <summary>
        /// Used by BSATN.Read before the fields are read. OwnerKey starts as an empty string so it
        /// is never null, and Credits keeps the default of 0.
        /// </summary>
        public Wallet()
        {
            this.OwnerKey = "";
        }

        /// <summary>
        /// Each call returns a new BSATN struct; since it has no instance state, any instance reads
        /// and writes the same way.
        /// </summary>
        object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();

        public override string ToString() => $"Wallet {{ OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, Credits = {SpacetimeDB.BSATN.StringUtil.GenericToString(Credits)} }}";

        /// <summary>
        /// XORs the two field hashes, so equal wallets always hash equal. A null OwnerKey
        /// contributes 0, so a null key and a key whose hash is 0 cannot be told apart here.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0;
            hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
            hashCode ^= Credits.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// Value equality over both fields: OwnerKey uses ordinal string Equals, and two null keys
        /// count as equal.
        /// </summary>
        public bool Equals(Wallet? that)
        {
            if (((object?)that) == null)
            {
                return false;
            }
            var OwnerKey_equals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
            var Credits_equals = Credits.Equals(that.Credits);
            return OwnerKey_equals && Credits_equals;
        }

        public override bool Equals(object? that) => that is Wallet that_ && Equals(that_);

        /// <summary>
        /// Serializer for Wallet rows: Read creates an empty Wallet and fills it from the stream,
        /// and Write writes the fields of the given value.
        /// </summary>
        public readonly struct BSATN : SpacetimeDB.BSATN.IReadWrite<Wallet>
        {
            /// <summary>
            /// Both field readers are static and stateless, so every BSATN instance shares them.
            /// </summary>
            internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
            internal static readonly SpacetimeDB.BSATN.I64 CreditsRW = new();

            public Wallet Read(System.IO.BinaryReader reader)
            {
                var result = new Wallet();
                result.ReadFields(reader);
                return result;
            }

            public void Write(System.IO.BinaryWriter writer, Wallet value)
            {
                value.WriteFields(writer);
            }

            /// <summary>
            /// Registers Wallet once with the registrar as a product of OwnerKey and then Credits;
            /// the order of the elements gives the order of the fields in the type.
            /// </summary>
            public SpacetimeDB.BSATN.AlgebraicType.Ref GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) => registrar.RegisterType<Wallet>(_ => new SpacetimeDB.BSATN.AlgebraicType.Product(new SpacetimeDB.BSATN.AggregateElement[]
            {
                new SpacetimeDB.BSATN.AggregateElement(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                new SpacetimeDB.BSATN.AggregateElement(nameof(Credits), CreditsRW.GetAlgebraicType(registrar))
            }));
            /// <summary>
            /// Explicit interface member that forwards to the public method, so both paths return
            /// the same Ref.
            /// </summary>
            SpacetimeDB.BSATN.AlgebraicType SpacetimeDB.BSATN.IReadWrite<Wallet>.GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) => GetAlgebraicType(registrar);
        }
    }
}
