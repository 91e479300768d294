/*
 * Seven record classes carry economy data between C# and SpacetimeDB's BSATN format: signed ledger
 * changes with balances and timestamps, item counts, per-item volume and data figures, container
 * stacks, learned blueprints and priced sale lines. Every class follows the same pattern. Public
 * fields and two constructors hold the data. A nested BSATN struct reads a row by building a
 * parameterless instance and letting it fill itself through ReadFields, writes through
 * WriteFields, and registers the class with a type registrar as a product of its fields. Equality,
 * hashing and ToString cover every field, so two instances holding the same values compare equal
 * regardless of reference.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using SpacetimeDB;
using Tellatia.Economy.Spacetime.Bindings;

#pragma warning disable 0109

namespace Tellatia.Economy.Spacetime.Bindings {
    [SpacetimeDB.Type]
    [DataContract]
    public sealed partial class CreditLedger: IEquatable<CreditLedger>, SpacetimeDB.BSATN.IStructuralReadWrite
    {
        /// <summary>
        /// Numeric row key. The DataMember names only apply to DataContract serialization; the
        /// BSATN schema further down names each element after the C# field (Id, OwnerKey, ...), so
        /// the two name sets differ on purpose of format, not content.
        /// </summary>
        [DataMember(Name = "id")]
        public ulong Id;
        [DataMember(Name = "owner_key")]
        public string OwnerKey;
        /// <summary>
        /// Signed 64-bit, so negative changes fit; nothing in this class derives Balance from
        /// Delta, so callers must set both.
        /// </summary>
        [DataMember(Name = "delta")]
        public long Delta;
        /// <summary>
        /// Stored exactly as given and written with the I64 reader-writer; no range or sign check
        /// happens here.
        /// </summary>
        [DataMember(Name = "balance")]
        public long Balance;
        [DataMember(Name = "reason")]
        public string Reason;
        /// <summary>
        /// Compared and hashed through Timestamp's own Equals and GetHashCode, and serialized with
        /// Timestamp.BSATN rather than a primitive reader-writer.
        /// </summary>
        [DataMember(Name = "at")]
        public SpacetimeDB.Timestamp At;

        /// <summary>
        /// Stores every argument as given with no validation; a null string stays null, which
        /// Equals and GetHashCode both tolerate.
        /// </summary>
        public CreditLedger(
            ulong Id,
            string OwnerKey,
            long Delta,
            long Balance,
            string Reason,
            SpacetimeDB.Timestamp At
        )
        {
            // The parameters share the field names, so the this. prefix is what makes each line
            // assign the field; without it the parameter would be assigned to itself and the field
            // would keep its default.
            this.Id = Id;
            this.OwnerKey = OwnerKey;
            this.Delta = Delta;
            this.Balance = Balance;
            this.Reason = Reason;
            this.At = At;
        }

        /// <summary>
        /// Parameterless form used by BSATN.Read before the reader fills the fields. Strings start
        /// as "" instead of null, numbers at 0, and At at Timestamp's default.
        /// </summary>
        public CreditLedger()
        {
            this.OwnerKey = "";
            this.Reason = "";
        }

        /// <summary>
        /// Serializer for CreditLedger. It has no instance fields, only static readonly
        /// reader-writers, so every instance behaves the same and creating one costs nothing.
        /// </summary>
        public readonly struct BSATN : SpacetimeDB.BSATN.IReadWrite<CreditLedger>
        {
            /// <summary>
            /// One reader-writer per field, chosen by wire type: U64 for ulong, I64 for long,
            /// String for string and Timestamp.BSATN for the time. They are shared by every
            /// serializer instance.
            /// </summary>
            internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
            internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
            internal static readonly SpacetimeDB.BSATN.I64 DeltaRW = new();
            internal static readonly SpacetimeDB.BSATN.I64 BalanceRW = new();
            internal static readonly SpacetimeDB.BSATN.String ReasonRW = new();
            internal static readonly SpacetimeDB.Timestamp.BSATN AtRW = new();

            /// <summary>
            /// Returns a fresh object on each call: a default instance whose fields ReadFields then
            /// sets from the reader.
            /// </summary>
            public CreditLedger Read(BinaryReader reader)
            {
                var value = new CreditLedger();
                value.ReadFields(reader);
                return value;
            }

            /// <summary>
            /// Delegates entirely to the value's WriteFields; a null value throws a
            /// NullReferenceException at that call.
            /// </summary>
            public void Write(BinaryWriter writer, CreditLedger value) {
                value.WriteFields(writer);
            }

            /// <summary>
            /// Registers CreditLedger with the registrar and returns the resulting reference. The
            /// factory ignores its argument and builds a product with one element per field, in
            /// declaration order, each typed by the matching static reader-writer. Adding, removing
            /// or reordering a field therefore means changing this list as well.
            /// </summary>
            public SpacetimeDB.BSATN.AlgebraicType.Ref GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                registrar.RegisterType<CreditLedger>(_ => new SpacetimeDB.BSATN.AlgebraicType.Product(new SpacetimeDB.BSATN.AggregateElement[]
                {
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Delta), DeltaRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Balance), BalanceRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Reason), ReasonRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(At), AtRW.GetAlgebraicType(registrar)),
                }));

            /// <summary>
            /// The interface asks for the base AlgebraicType; this forwards to the public overload
            /// so both paths hand back the same registered reference.
            /// </summary>
            SpacetimeDB.BSATN.AlgebraicType SpacetimeDB.BSATN.IReadWrite<CreditLedger>.GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                GetAlgebraicType(registrar);
        }

        /// <summary>
        /// Boxes a new serializer on each call; since the struct carries no state, any two returned
        /// objects are interchangeable.
        /// </summary>
        object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
        /// <summary>
        /// Doubled braces in the interpolated string produce literal braces, giving "CreditLedger {
        /// Id = ..., OwnerKey = ..., ... At = ... }" with each value formatted by GenericToString.
        /// </summary>
        public override string ToString() =>
            $"CreditLedger {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, Delta = {SpacetimeDB.BSATN.StringUtil.GenericToString(Delta)}, Balance = {SpacetimeDB.BSATN.StringUtil.GenericToString(Balance)}, Reason = {SpacetimeDB.BSATN.StringUtil.GenericToString(Reason)}, At = {SpacetimeDB.BSATN.StringUtil.GenericToString(At)} }}";

        /// <summary>
        /// Combines all six field hashes with XOR, treating a null string as 0. XOR ignores order
        /// and cancels equal inputs. For example, Delta = 5 and Balance = 5 both hash to 5 as
        /// longs, 5 ^ 5 = 0, so the pair drops out of the result. Equal hashes are therefore only a
        /// hint, and Equals decides.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = 0;
            unchecked {
                hashCode ^= this.Id.GetHashCode();
                hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                hashCode ^= this.Delta.GetHashCode();
                hashCode ^= this.Balance.GetHashCode();
                hashCode ^= (Reason == null ? 0 : Reason.GetHashCode());
                hashCode ^= this.At.GetHashCode();
            }
            return hashCode;
        }

        /// <summary>
        /// Compares field by field, and &amp;&amp; stops at the first mismatch. Strings match when
        /// both are null or both hold equal text, so OwnerKey null against "" is unequal: the first
        /// clause fails because the other is not null, and the second fails because this one is
        /// null.
        /// </summary>
        public bool Equals(CreditLedger that)
        {
            // Casting to object makes this a plain reference test instead of a call into the
            // overloaded == operator below.
            if (((object)that) == null) {
                return false;
            }
            return this.Id.Equals(that.Id)
                && ((this.OwnerKey == null && that.OwnerKey == null) || (this.OwnerKey != null && this.OwnerKey.Equals(that.OwnerKey)))
                && this.Delta.Equals(that.Delta)
                && this.Balance.Equals(that.Balance)
                && ((this.Reason == null && that.Reason == null) || (this.Reason != null && this.Reason.Equals(that.Reason)))
                && this.At.Equals(that.At);
        }

        /// <summary>
        /// `as` yields null for any object that is not a CreditLedger, and the class is sealed, so
        /// only another CreditLedger can reach the typed Equals.
        /// </summary>
        public override bool Equals(object that) {
            if (that == null) {
                return false;
            }
            var that_ = that as CreditLedger;
            if (((object)that_) == null) {
                return false;
            }
            return Equals(that_);
        }

        /// <summary>
        /// If either side is null, object.Equals returns true only when both are null, so null ==
        /// null is true and null == row is false; otherwise the typed Equals decides.
        /// </summary>
        public static bool operator ==(CreditLedger this_, CreditLedger that) {
            if (((object)this_) == null || ((object)that) == null) {
                return object.Equals(this_, that);
            }
            return this_.Equals(that);
        }

        /// <summary>
        /// Exact negation of ==, using the same null handling, so the two operators never agree.
        /// </summary>
        public static bool operator !=(CreditLedger this_, CreditLedger that) {
            if (((object)this_) == null || ((object)that) == null) {
                return !object.Equals(this_, that);
            }
            return !this_.Equals(that);
        }
    }

    [SpacetimeDB.Type]
    [DataContract]
    public sealed partial class ItemAmount: IEquatable<ItemAmount>, SpacetimeDB.BSATN.IStructuralReadWrite
    {
        /// <summary>
        /// An item count without its own row key. Two amounts are equal only when ItemId, Metadata
        /// and Quantity all match, so the same item with different Metadata counts as different.
        /// </summary>
        [DataMember(Name = "item_id")]
        public string ItemId;
        [DataMember(Name = "metadata")]
        public string Metadata;
        /// <summary>
        /// Unsigned 32-bit and written with U32, so it cannot hold a negative count; the largest
        /// value is 4,294,967,295.
        /// </summary>
        [DataMember(Name = "quantity")]
        public uint Quantity;

        public ItemAmount(
            string ItemId,
            string Metadata,
            uint Quantity
        )
        {
            this.ItemId = ItemId;
            this.Metadata = Metadata;
            this.Quantity = Quantity;
        }

        /// <summary>
        /// Only the two strings need non-null defaults; Quantity starts at 0.
        /// </summary>
        public ItemAmount()
        {
            this.ItemId = "";
            this.Metadata = "";
        }

        /// <summary>
        /// Serializer for ItemAmount. Like the other nested serializers, it carries only static
        /// reader-writers: two String and one U32.
        /// </summary>
        public readonly struct BSATN : SpacetimeDB.BSATN.IReadWrite<ItemAmount>
        {
            internal static readonly SpacetimeDB.BSATN.String ItemIdRW = new();
            internal static readonly SpacetimeDB.BSATN.String MetadataRW = new();
            internal static readonly SpacetimeDB.BSATN.U32 QuantityRW = new();

            public ItemAmount Read(BinaryReader reader)
            {
                var value = new ItemAmount();
                value.ReadFields(reader);
                return value;
            }

            public void Write(BinaryWriter writer, ItemAmount value) {
                value.WriteFields(writer);
            }

            /// <summary>
            /// Registers a three-element product (ItemId, Metadata, Quantity) in declaration order;
            /// that order must follow any change to the fields.
            /// </summary>
            public SpacetimeDB.BSATN.AlgebraicType.Ref GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                registrar.RegisterType<ItemAmount>(_ => new SpacetimeDB.BSATN.AlgebraicType.Product(new SpacetimeDB.BSATN.AggregateElement[]
                {
                    new SpacetimeDB.BSATN.AggregateElement(nameof(ItemId), ItemIdRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Metadata), MetadataRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Quantity), QuantityRW.GetAlgebraicType(registrar)),
                }));

            SpacetimeDB.BSATN.AlgebraicType SpacetimeDB.BSATN.IReadWrite<ItemAmount>.GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                GetAlgebraicType(registrar);
        }

        object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
        public override string ToString() =>
            $"ItemAmount {{ ItemId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ItemId)}, Metadata = {SpacetimeDB.BSATN.StringUtil.GenericToString(Metadata)}, Quantity = {SpacetimeDB.BSATN.StringUtil.GenericToString(Quantity)} }}";

        /// <summary>
        /// With both strings null and Quantity 3, the result is 0 ^ 0 ^ 3 = 3, because a uint
        /// hashes to its own value. An amount with null ItemId, null Metadata and Quantity 3
        /// therefore collides with any other whose string hashes cancel.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = 0;
            unchecked {
                hashCode ^= (ItemId == null ? 0 : ItemId.GetHashCode());
                hashCode ^= (Metadata == null ? 0 : Metadata.GetHashCode());
                hashCode ^= this.Quantity.GetHashCode();
            }
            return hashCode;
        }

        /// <summary>
        /// Metadata takes part in equality, so "" and null Metadata make two amounts unequal even
        /// when ItemId and Quantity match.
        /// </summary>
        public bool Equals(ItemAmount that)
        {
            if (((object)that) == null) {
                return false;
            }
            return ((this.ItemId == null && that.ItemId == null) || (this.ItemId != null && this.ItemId.Equals(that.ItemId)))
                && ((this.Metadata == null && that.Metadata == null) || (this.Metadata != null && this.Metadata.Equals(that.Metadata)))
                && this.Quantity.Equals(that.Quantity);
        }

        public override bool Equals(object that) {
            if (that == null) {
                return false;
            }
            var that_ = that as ItemAmount;
            if (((object)that_) == null) {
                return false;
            }
            return Equals(that_);
        }

        /// <summary>
        /// Same null rules as the other classes: two null references are equal, and one null side
        /// is unequal.
        /// </summary>
        public static bool operator ==(ItemAmount this_, ItemAmount that) {
            if (((object)this_) == null || ((object)that) == null) {
                return object.Equals(this_, that);
            }
            return this_.Equals(that);
        }

        public static bool operator !=(ItemAmount this_, ItemAmount that) {
            if (((object)this_) == null || ((object)that) == null) {
                return !object.Equals(this_, that);
            }
            return !this_.Equals(that);
        }
    }

    [SpacetimeDB.Type]
    [DataContract]
    public sealed partial class ItemDef: IEquatable<ItemDef>, SpacetimeDB.BSATN.IStructuralReadWrite
    {
        /// <summary>
        /// Identifies an item by a string Id, unlike the numeric keys of ledger and stack rows. The
        /// two figures after it are unsigned 64-bit values with no unit or limit checked here.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id;
        [DataMember(Name = "volume")]
        public ulong Volume;
        [DataMember(Name = "data")]
        public ulong Data;

        public ItemDef(
            string Id,
            ulong Volume,
            ulong Data
        )
        {
            this.Id = Id;
            this.Volume = Volume;
            this.Data = Data;
        }

        /// <summary>
        /// Only Id needs a non-null default; Volume and Data start at 0.
        /// </summary>
        public ItemDef()
        {
            this.Id = "";
        }

        /// <summary>
        /// Serializer for ItemDef: one String and two U64 reader-writers, all static.
        /// </summary>
        public readonly struct BSATN : SpacetimeDB.BSATN.IReadWrite<ItemDef>
        {
            internal static readonly SpacetimeDB.BSATN.String IdRW = new();
            internal static readonly SpacetimeDB.BSATN.U64 VolumeRW = new();
            internal static readonly SpacetimeDB.BSATN.U64 DataRW = new();

            public ItemDef Read(BinaryReader reader)
            {
                var value = new ItemDef();
                value.ReadFields(reader);
                return value;
            }

            public void Write(BinaryWriter writer, ItemDef value) {
                value.WriteFields(writer);
            }

            /// <summary>
            /// Registers ItemDef as a product of Id, Volume and Data. ItemSize registers the same
            /// layout, but under its own type argument, so the registrar sees two separate types.
            /// </summary>
            public SpacetimeDB.BSATN.AlgebraicType.Ref GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                registrar.RegisterType<ItemDef>(_ => new SpacetimeDB.BSATN.AlgebraicType.Product(new SpacetimeDB.BSATN.AggregateElement[]
                {
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Volume), VolumeRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Data), DataRW.GetAlgebraicType(registrar)),
                }));

            SpacetimeDB.BSATN.AlgebraicType SpacetimeDB.BSATN.IReadWrite<ItemDef>.GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                GetAlgebraicType(registrar);
        }

        object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
        public override string ToString() =>
            $"ItemDef {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, Volume = {SpacetimeDB.BSATN.StringUtil.GenericToString(Volume)}, Data = {SpacetimeDB.BSATN.StringUtil.GenericToString(Data)} }}";

        /// <summary>
        /// Swapping values between the two numeric fields leaves the hash unchanged. With Volume =
        /// 2 and Data = 7, or Volume = 7 and Data = 2, the numeric part is 2 ^ 7 = 5 either way.
        /// Equals still tells the two apart.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = 0;
            unchecked {
                hashCode ^= (Id == null ? 0 : Id.GetHashCode());
                hashCode ^= this.Volume.GetHashCode();
                hashCode ^= this.Data.GetHashCode();
            }
            return hashCode;
        }

        public bool Equals(ItemDef that)
        {
            if (((object)that) == null) {
                return false;
            }
            return ((this.Id == null && that.Id == null) || (this.Id != null && this.Id.Equals(that.Id)))
                && this.Volume.Equals(that.Volume)
                && this.Data.Equals(that.Data);
        }

        /// <summary>
        /// An ItemSize holding identical Id, Volume and Data still returns false here, because `as
        /// ItemDef` fails on it.
        /// </summary>
        public override bool Equals(object that) {
            if (that == null) {
                return false;
            }
            var that_ = that as ItemDef;
            if (((object)that_) == null) {
                return false;
            }
            return Equals(that_);
        }

        /// <summary>
        /// A null side makes the result depend only on whether both sides are null; otherwise field
        /// equality applies.
        /// </summary>
        public static bool operator ==(ItemDef this_, ItemDef that) {
            if (((object)this_) == null || ((object)that) == null) {
                return object.Equals(this_, that);
            }
            return this_.Equals(that);
        }

        public static bool operator !=(ItemDef this_, ItemDef that) {
            if (((object)this_) == null || ((object)that) == null) {
                return !object.Equals(this_, that);
            }
            return !this_.Equals(that);
        }
    }

    [SpacetimeDB.Type]
    [DataContract]
    public sealed partial class ItemSize: IEquatable<ItemSize>, SpacetimeDB.BSATN.IStructuralReadWrite
    {
        /// <summary>
        /// Same field names, types and DataMember names as ItemDef, but a distinct type. It is
        /// never equal to an ItemDef and is serialized by its own BSATN struct.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id;
        [DataMember(Name = "volume")]
        public ulong Volume;
        [DataMember(Name = "data")]
        public ulong Data;

        public ItemSize(
            string Id,
            ulong Volume,
            ulong Data
        )
        {
            this.Id = Id;
            this.Volume = Volume;
            this.Data = Data;
        }

        /// <summary>
        /// Only Id needs a non-null default; the two ulongs start at 0.
        /// </summary>
        public ItemSize()
        {
            this.Id = "";
        }

        public readonly struct BSATN : SpacetimeDB.BSATN.IReadWrite<ItemSize>
        {
            internal static readonly SpacetimeDB.BSATN.String IdRW = new();
            internal static readonly SpacetimeDB.BSATN.U64 VolumeRW = new();
            internal static readonly SpacetimeDB.BSATN.U64 DataRW = new();

            public ItemSize Read(BinaryReader reader)
            {
                var value = new ItemSize();
                value.ReadFields(reader);
                return value;
            }

            public void Write(BinaryWriter writer, ItemSize value) {
                value.WriteFields(writer);
            }

            /// <summary>
            /// Registers ItemSize separately from ItemDef even though the element lists match name
            /// for name.
            /// </summary>
            public SpacetimeDB.BSATN.AlgebraicType.Ref GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                registrar.RegisterType<ItemSize>(_ => new SpacetimeDB.BSATN.AlgebraicType.Product(new SpacetimeDB.BSATN.AggregateElement[]
                {
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Volume), VolumeRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Data), DataRW.GetAlgebraicType(registrar)),
                }));

            SpacetimeDB.BSATN.AlgebraicType SpacetimeDB.BSATN.IReadWrite<ItemSize>.GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                GetAlgebraicType(registrar);
        }

        object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
        public override string ToString() =>
            $"ItemSize {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, Volume = {SpacetimeDB.BSATN.StringUtil.GenericToString(Volume)}, Data = {SpacetimeDB.BSATN.StringUtil.GenericToString(Data)} }}";

        /// <summary>
        /// XOR of the three field hashes, so Volume and Data cancel when they are equal. For
        /// example, 4 ^ 4 = 0 leaves only Id's hash.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = 0;
            unchecked {
                hashCode ^= (Id == null ? 0 : Id.GetHashCode());
                hashCode ^= this.Volume.GetHashCode();
                hashCode ^= this.Data.GetHashCode();
            }
            return hashCode;
        }

        public bool Equals(ItemSize that)
        {
            if (((object)that) == null) {
                return false;
            }
            return ((this.Id == null && that.Id == null) || (this.Id != null && this.Id.Equals(that.Id)))
                && this.Volume.Equals(that.Volume)
                && this.Data.Equals(that.Data);
        }

        /// <summary>
        /// Rejects any object that is not an ItemSize, including an ItemDef with the same values.
        /// </summary>
        public override bool Equals(object that) {
            if (that == null) {
                return false;
            }
            var that_ = that as ItemSize;
            if (((object)that_) == null) {
                return false;
            }
            return Equals(that_);
        }

        /// <summary>
        /// Two null references are equal, and one null side is unequal; otherwise the typed Equals
        /// is used.
        /// </summary>
        public static bool operator ==(ItemSize this_, ItemSize that) {
            if (((object)this_) == null || ((object)that) == null) {
                return object.Equals(this_, that);
            }
            return this_.Equals(that);
        }

        public static bool operator !=(ItemSize this_, ItemSize that) {
            if (((object)this_) == null || ((object)that) == null) {
                return !object.Equals(this_, that);
            }
            return !this_.Equals(that);
        }
    }

    [SpacetimeDB.Type]
    [DataContract]
    public sealed partial class ItemStack: IEquatable<ItemStack>, SpacetimeDB.BSATN.IStructuralReadWrite
    {
        /// <summary>
        /// Row key of a stack; it differs from ItemAmount by this Id and by ContainerId, while the
        /// item fields match ItemAmount name for name.
        /// </summary>
        [DataMember(Name = "id")]
        public ulong Id;
        /// <summary>
        /// A plain ulong; nothing here checks that it refers to an existing container.
        /// </summary>
        [DataMember(Name = "container_id")]
        public ulong ContainerId;
        [DataMember(Name = "item_id")]
        public string ItemId;
        [DataMember(Name = "metadata")]
        public string Metadata;
        /// <summary>
        /// Unsigned 32-bit count, so zero is allowed and negatives cannot be stored.
        /// </summary>
        [DataMember(Name = "quantity")]
        public uint Quantity;

        public ItemStack(
            ulong Id,
            ulong ContainerId,
            string ItemId,
            string Metadata,
            uint Quantity
        )
        {
            this.Id = Id;
            this.ContainerId = ContainerId;
            this.ItemId = ItemId;
            this.Metadata = Metadata;
            this.Quantity = Quantity;
        }

        /// <summary>
        /// The two strings default to "", and Id, ContainerId and Quantity to 0.
        /// </summary>
        public ItemStack()
        {
            this.ItemId = "";
            this.Metadata = "";
        }

        /// <summary>
        /// Serializer for ItemStack: two U64, two String and one U32 reader-writer, all static.
        /// </summary>
        public readonly struct BSATN : SpacetimeDB.BSATN.IReadWrite<ItemStack>
        {
            internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
            internal static readonly SpacetimeDB.BSATN.U64 ContainerIdRW = new();
            internal static readonly SpacetimeDB.BSATN.String ItemIdRW = new();
            internal static readonly SpacetimeDB.BSATN.String MetadataRW = new();
            internal static readonly SpacetimeDB.BSATN.U32 QuantityRW = new();

            public ItemStack Read(BinaryReader reader)
            {
                var value = new ItemStack();
                value.ReadFields(reader);
                return value;
            }

            public void Write(BinaryWriter writer, ItemStack value) {
                value.WriteFields(writer);
            }

            /// <summary>
            /// Five-element product in declaration order, starting with the two numeric keys.
            /// </summary>
            public SpacetimeDB.BSATN.AlgebraicType.Ref GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                registrar.RegisterType<ItemStack>(_ => new SpacetimeDB.BSATN.AlgebraicType.Product(new SpacetimeDB.BSATN.AggregateElement[]
                {
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(ContainerId), ContainerIdRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(ItemId), ItemIdRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Metadata), MetadataRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Quantity), QuantityRW.GetAlgebraicType(registrar)),
                }));

            SpacetimeDB.BSATN.AlgebraicType SpacetimeDB.BSATN.IReadWrite<ItemStack>.GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                GetAlgebraicType(registrar);
        }

        object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
        public override string ToString() =>
            $"ItemStack {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, ContainerId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ContainerId)}, ItemId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ItemId)}, Metadata = {SpacetimeDB.BSATN.StringUtil.GenericToString(Metadata)}, Quantity = {SpacetimeDB.BSATN.StringUtil.GenericToString(Quantity)} }}";

        /// <summary>
        /// XOR of five hashes. Id and ContainerId cancel when they hold the same number, so Id = 9
        /// with ContainerId = 9 contributes 0.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = 0;
            unchecked {
                hashCode ^= this.Id.GetHashCode();
                hashCode ^= this.ContainerId.GetHashCode();
                hashCode ^= (ItemId == null ? 0 : ItemId.GetHashCode());
                hashCode ^= (Metadata == null ? 0 : Metadata.GetHashCode());
                hashCode ^= this.Quantity.GetHashCode();
            }
            return hashCode;
        }

        /// <summary>
        /// Id is compared first, so stacks with different ids are rejected before any string
        /// comparison runs.
        /// </summary>
        public bool Equals(ItemStack that)
        {
            if (((object)that) == null) {
                return false;
            }
            return this.Id.Equals(that.Id)
                && this.ContainerId.Equals(that.ContainerId)
                && ((this.ItemId == null && that.ItemId == null) || (this.ItemId != null && this.ItemId.Equals(that.ItemId)))
                && ((this.Metadata == null && that.Metadata == null) || (this.Metadata != null && this.Metadata.Equals(that.Metadata)))
                && this.Quantity.Equals(that.Quantity);
        }

        /// <summary>
        /// Only another ItemStack gets past the `as` test; the sealed class allows no subtype.
        /// </summary>
        public override bool Equals(object that) {
            if (that == null) {
                return false;
            }
            var that_ = that as ItemStack;
            if (((object)that_) == null) {
                return false;
            }
            return Equals(that_);
        }

        /// <summary>
        /// Null handling matches the other record classes.
        /// </summary>
        public static bool operator ==(ItemStack this_, ItemStack that) {
            if (((object)this_) == null || ((object)that) == null) {
                return object.Equals(this_, that);
            }
            return this_.Equals(that);
        }

        public static bool operator !=(ItemStack this_, ItemStack that) {
            if (((object)this_) == null || ((object)that) == null) {
                return !object.Equals(this_, that);
            }
            return !this_.Equals(that);
        }
    }

    [SpacetimeDB.Type]
    [DataContract]
    public sealed partial class KnownBlueprint: IEquatable<KnownBlueprint>, SpacetimeDB.BSATN.IStructuralReadWrite
    {
        /// <summary>
        /// A row linking a string owner key to a string blueprint id, with its own numeric key and
        /// a time.
        /// </summary>
        [DataMember(Name = "id")]
        public ulong Id;
        [DataMember(Name = "owner_key")]
        public string OwnerKey;
        [DataMember(Name = "blueprint_id")]
        public string BlueprintId;
        /// <summary>
        /// Hashed and compared through Timestamp's own members, so two rows differing only in this
        /// time are unequal.
        /// </summary>
        [DataMember(Name = "learned_at")]
        public SpacetimeDB.Timestamp LearnedAt;

        public KnownBlueprint(
            ulong Id,
            string OwnerKey,
            string BlueprintId,
            SpacetimeDB.Timestamp LearnedAt
        )
        {
            this.Id = Id;
            this.OwnerKey = OwnerKey;
            this.BlueprintId = BlueprintId;
            this.LearnedAt = LearnedAt;
        }

        /// <summary>
        /// Both strings default to "", Id to 0 and LearnedAt to Timestamp's default.
        /// </summary>
        public KnownBlueprint()
        {
            this.OwnerKey = "";
            this.BlueprintId = "";
        }

        /// <summary>
        /// Serializer for KnownBlueprint: U64, two String and Timestamp.BSATN reader-writers, all
        /// static.
        /// </summary>
        public readonly struct BSATN : SpacetimeDB.BSATN.IReadWrite<KnownBlueprint>
        {
            internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
            internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
            internal static readonly SpacetimeDB.BSATN.String BlueprintIdRW = new();
            internal static readonly SpacetimeDB.Timestamp.BSATN LearnedAtRW = new();

            public KnownBlueprint Read(BinaryReader reader)
            {
                var value = new KnownBlueprint();
                value.ReadFields(reader);
                return value;
            }

            public void Write(BinaryWriter writer, KnownBlueprint value) {
                value.WriteFields(writer);
            }

            /// <summary>
            /// Registers four elements, Id, OwnerKey, BlueprintId and LearnedAt, in declaration
            /// order.
            /// </summary>
            public SpacetimeDB.BSATN.AlgebraicType.Ref GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                registrar.RegisterType<KnownBlueprint>(_ => new SpacetimeDB.BSATN.AlgebraicType.Product(new SpacetimeDB.BSATN.AggregateElement[]
                {
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(BlueprintId), BlueprintIdRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(LearnedAt), LearnedAtRW.GetAlgebraicType(registrar)),
                }));

            SpacetimeDB.BSATN.AlgebraicType SpacetimeDB.BSATN.IReadWrite<KnownBlueprint>.GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                GetAlgebraicType(registrar);
        }

        object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
        public override string ToString() =>
            $"KnownBlueprint {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, BlueprintId = {SpacetimeDB.BSATN.StringUtil.GenericToString(BlueprintId)}, LearnedAt = {SpacetimeDB.BSATN.StringUtil.GenericToString(LearnedAt)} }}";

        /// <summary>
        /// A null string contributes 0. With both strings null, the hash depends only on Id and
        /// LearnedAt.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = 0;
            unchecked {
                hashCode ^= this.Id.GetHashCode();
                hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                hashCode ^= (BlueprintId == null ? 0 : BlueprintId.GetHashCode());
                hashCode ^= this.LearnedAt.GetHashCode();
            }
            return hashCode;
        }

        /// <summary>
        /// OwnerKey and BlueprintId are compared by ordinal string Equals, so case differences make
        /// rows unequal.
        /// </summary>
        public bool Equals(KnownBlueprint that)
        {
            if (((object)that) == null) {
                return false;
            }
            return this.Id.Equals(that.Id)
                && ((this.OwnerKey == null && that.OwnerKey == null) || (this.OwnerKey != null && this.OwnerKey.Equals(that.OwnerKey)))
                && ((this.BlueprintId == null && that.BlueprintId == null) || (this.BlueprintId != null && this.BlueprintId.Equals(that.BlueprintId)))
                && this.LearnedAt.Equals(that.LearnedAt);
        }

        /// <summary>
        /// Non-KnownBlueprint objects, including null, return false.
        /// </summary>
        public override bool Equals(object that) {
            if (that == null) {
                return false;
            }
            var that_ = that as KnownBlueprint;
            if (((object)that_) == null) {
                return false;
            }
            return Equals(that_);
        }

        /// <summary>
        /// Two null references are equal, and one null side is unequal.
        /// </summary>
        public static bool operator ==(KnownBlueprint this_, KnownBlueprint that) {
            if (((object)this_) == null || ((object)that) == null) {
                return object.Equals(this_, that);
            }
            return this_.Equals(that);
        }

        public static bool operator !=(KnownBlueprint this_, KnownBlueprint that) {
            if (((object)this_) == null || ((object)that) == null) {
                return !object.Equals(this_, that);
            }
            return !this_.Equals(that);
        }
    }

    [SpacetimeDB.Type]
    [DataContract]
    public sealed partial class SaleLine: IEquatable<SaleLine>, SpacetimeDB.BSATN.IStructuralReadWrite
    {
        /// <summary>
        /// One priced line: an item, its metadata, a count and a per-unit price. Nothing in this
        /// class multiplies them into a total.
        /// </summary>
        [DataMember(Name = "item_id")]
        public string ItemId;
        [DataMember(Name = "metadata")]
        public string Metadata;
        [DataMember(Name = "quantity")]
        public uint Quantity;
        /// <summary>
        /// Signed 64-bit and written with I64, so zero and negative prices can be stored; Quantity
        /// beside it is unsigned 32-bit.
        /// </summary>
        [DataMember(Name = "unit_price")]
        public long UnitPrice;

        public SaleLine(
            string ItemId,
            string Metadata,
            uint Quantity,
            long UnitPrice
        )
        {
            this.ItemId = ItemId;
            this.Metadata = Metadata;
            this.Quantity = Quantity;
            this.UnitPrice = UnitPrice;
        }

        /// <summary>
        /// The strings default to "", Quantity and UnitPrice to 0.
        /// </summary>
        public SaleLine()
        {
            this.ItemId = "";
            this.Metadata = "";
        }

        /// <summary>
        /// Serializer for SaleLine: two String, one U32 and one I64 reader-writer, all static.
        /// </summary>
        public readonly struct BSATN : SpacetimeDB.BSATN.IReadWrite<SaleLine>
        {
            internal static readonly SpacetimeDB.BSATN.String ItemIdRW = new();
            internal static readonly SpacetimeDB.BSATN.String MetadataRW = new();
            internal static readonly SpacetimeDB.BSATN.U32 QuantityRW = new();
            internal static readonly SpacetimeDB.BSATN.I64 UnitPriceRW = new();

            public SaleLine Read(BinaryReader reader)
            {
                var value = new SaleLine();
                value.ReadFields(reader);
                return value;
            }

            public void Write(BinaryWriter writer, SaleLine value) {
                value.WriteFields(writer);
            }

            /// <summary>
            /// Four-element product in declaration order, ending with UnitPrice.
            /// </summary>
            public SpacetimeDB.BSATN.AlgebraicType.Ref GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                registrar.RegisterType<SaleLine>(_ => new SpacetimeDB.BSATN.AlgebraicType.Product(new SpacetimeDB.BSATN.AggregateElement[]
                {
                    new SpacetimeDB.BSATN.AggregateElement(nameof(ItemId), ItemIdRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Metadata), MetadataRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(Quantity), QuantityRW.GetAlgebraicType(registrar)),
                    new SpacetimeDB.BSATN.AggregateElement(nameof(UnitPrice), UnitPriceRW.GetAlgebraicType(registrar)),
                }));

            SpacetimeDB.BSATN.AlgebraicType SpacetimeDB.BSATN.IReadWrite<SaleLine>.GetAlgebraicType(SpacetimeDB.BSATN.ITypeRegistrar registrar) =>
                GetAlgebraicType(registrar);
        }

        object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
        public override string ToString() =>
            $"SaleLine {{ ItemId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ItemId)}, Metadata = {SpacetimeDB.BSATN.StringUtil.GenericToString(Metadata)}, Quantity = {SpacetimeDB.BSATN.StringUtil.GenericToString(Quantity)}, UnitPrice = {SpacetimeDB.BSATN.StringUtil.GenericToString(UnitPrice)} }}";

        /// <summary>
        /// Quantity = 3 and UnitPrice = 3 hash to 3 and 3, which XOR to 0, leaving only the string
        /// hashes.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = 0;
            unchecked {
                hashCode ^= (ItemId == null ? 0 : ItemId.GetHashCode());
                hashCode ^= (Metadata == null ? 0 : Metadata.GetHashCode());
                hashCode ^= this.Quantity.GetHashCode();
                hashCode ^= this.UnitPrice.GetHashCode();
            }
            return hashCode;
        }

        /// <summary>
        /// UnitPrice takes part in equality, so the same item and quantity at a different price is
        /// a different line.
        /// </summary>
        public bool Equals(SaleLine that)
        {
            if (((object)that) == null) {
                return false;
            }
            return ((this.ItemId == null && that.ItemId == null) || (this.ItemId != null && this.ItemId.Equals(that.ItemId)))
                && ((this.Metadata == null && that.Metadata == null) || (this.Metadata != null && this.Metadata.Equals(that.Metadata)))
                && this.Quantity.Equals(that.Quantity)
                && this.UnitPrice.Equals(that.UnitPrice);
        }

        /// <summary>
        /// Only another SaleLine reaches the typed comparison.
        /// </summary>
        public override bool Equals(object that) {
            if (that == null) {
                return false;
            }
            var that_ = that as SaleLine;
            if (((object)that_) == null) {
                return false;
            }
            return Equals(that_);
        }

        /// <summary>
        /// A null side makes the result true only when both sides are null.
        /// </summary>
        public static bool operator ==(SaleLine this_, SaleLine that) {
            if (((object)this_) == null || ((object)that) == null) {
                return object.Equals(this_, that);
            }
            return this_.Equals(that);
        }

        /// <summary>
        /// Negates ==, including the null cases.
        /// </summary>
        public static bool operator !=(SaleLine this_, SaleLine that) {
            if (((object)this_) == null || ((object)that) == null) {
                return !object.Equals(this_, that);
            }
            return !this_.Equals(that);
        }
    }
}
