using SpacetimeDB;
using SpacetimeDB.BSATN;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

#nullable enable

namespace Tellatia.Economy.Spacetime.Bindings
{
    public abstract class Reducer
    {
        private Reducer() { }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class AbandonContract : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<AbandonContract>
        {
            [DataMember(Name = "contract_id")]
            public ulong ContractId;
            [DataMember(Name = "owner_key")]
            public string OwnerKey;

            public AbandonContract(
                ulong ContractId,
                string OwnerKey
            )
            {
                this.ContractId = ContractId;
                this.OwnerKey = OwnerKey;
            }

            public AbandonContract()
            {
                this.OwnerKey = "";
            }

            string IReducerArgs.ReducerName => "abandon_contract";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"AbandonContract {{ ContractId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ContractId)}, OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)} }}";

            public override int GetHashCode()
            {
                int hashCode = ContractId.GetHashCode();
                hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                return hashCode;
            }

            public bool Equals(AbandonContract that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var ContractIdEquals = ContractId.Equals(that.ContractId);
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                return ContractIdEquals && OwnerKeyEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as AbandonContract;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(AbandonContract this_, AbandonContract that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(AbandonContract this_, AbandonContract that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<AbandonContract>
            {
                internal static readonly SpacetimeDB.BSATN.U64 ContractIdRW = new();
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();

                public AbandonContract Read(System.IO.BinaryReader reader) => new AbandonContract
                {
                    ContractId = ContractIdRW.Read(reader),
                    OwnerKey = OwnerKeyRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, AbandonContract value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<AbandonContract>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(ContractId), ContractIdRW.GetAlgebraicType(registrar)),
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<AbandonContract>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class AcceptContract : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<AcceptContract>
        {
            [DataMember(Name = "offer_id")]
            public ulong OfferId;
            [DataMember(Name = "owner_key")]
            public string OwnerKey;
            [DataMember(Name = "accepted_by")]
            public string AcceptedBy;
            [DataMember(Name = "max_active")]
            public uint MaxActive;

            public AcceptContract(
                ulong OfferId,
                string OwnerKey,
                string AcceptedBy,
                uint MaxActive
            )
            {
                this.OfferId = OfferId;
                this.OwnerKey = OwnerKey;
                this.AcceptedBy = AcceptedBy;
                this.MaxActive = MaxActive;
            }

            public AcceptContract()
            {
                this.OwnerKey = "";
                this.AcceptedBy = "";
            }

            string IReducerArgs.ReducerName => "accept_contract";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"AcceptContract {{ OfferId = {SpacetimeDB.BSATN.StringUtil.GenericToString(OfferId)}, OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, AcceptedBy = {SpacetimeDB.BSATN.StringUtil.GenericToString(AcceptedBy)}, MaxActive = {SpacetimeDB.BSATN.StringUtil.GenericToString(MaxActive)} }}";

            public override int GetHashCode()
            {
                int hashCode = OfferId.GetHashCode();
                hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                hashCode ^= (AcceptedBy == null ? 0 : AcceptedBy.GetHashCode());
                hashCode ^= MaxActive.GetHashCode();
                return hashCode;
            }

            public bool Equals(AcceptContract that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var OfferIdEquals = OfferId.Equals(that.OfferId);
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                var AcceptedByEquals = AcceptedBy == null ? that.AcceptedBy == null : AcceptedBy.Equals(that.AcceptedBy);
                var MaxActiveEquals = MaxActive.Equals(that.MaxActive);
                return OfferIdEquals && OwnerKeyEquals && AcceptedByEquals && MaxActiveEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as AcceptContract;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(AcceptContract this_, AcceptContract that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(AcceptContract this_, AcceptContract that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<AcceptContract>
            {
                internal static readonly SpacetimeDB.BSATN.U64 OfferIdRW = new();
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.String AcceptedByRW = new();
                internal static readonly SpacetimeDB.BSATN.U32 MaxActiveRW = new();

                public AcceptContract Read(System.IO.BinaryReader reader) => new AcceptContract
                {
                    OfferId = OfferIdRW.Read(reader),
                    OwnerKey = OwnerKeyRW.Read(reader),
                    AcceptedBy = AcceptedByRW.Read(reader),
                    MaxActive = MaxActiveRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, AcceptContract value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<AcceptContract>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(OfferId), OfferIdRW.GetAlgebraicType(registrar)),
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(AcceptedBy), AcceptedByRW.GetAlgebraicType(registrar)),
                        new(nameof(MaxActive), MaxActiveRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<AcceptContract>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class AdjustCredits : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<AdjustCredits>
        {
            [DataMember(Name = "owner_key")]
            public string OwnerKey;
            [DataMember(Name = "delta")]
            public long Delta;
            [DataMember(Name = "reason")]
            public string Reason;

            public AdjustCredits(
                string OwnerKey,
                long Delta,
                string Reason
            )
            {
                this.OwnerKey = OwnerKey;
                this.Delta = Delta;
                this.Reason = Reason;
            }

            public AdjustCredits()
            {
                this.OwnerKey = "";
                this.Reason = "";
            }

            string IReducerArgs.ReducerName => "adjust_credits";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"AdjustCredits {{ OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, Delta = {SpacetimeDB.BSATN.StringUtil.GenericToString(Delta)}, Reason = {SpacetimeDB.BSATN.StringUtil.GenericToString(Reason)} }}";

            public override int GetHashCode()
            {
                int hashCode = (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                hashCode ^= Delta.GetHashCode();
                hashCode ^= (Reason == null ? 0 : Reason.GetHashCode());
                return hashCode;
            }

            public bool Equals(AdjustCredits that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                var DeltaEquals = Delta.Equals(that.Delta);
                var ReasonEquals = Reason == null ? that.Reason == null : Reason.Equals(that.Reason);
                return OwnerKeyEquals && DeltaEquals && ReasonEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as AdjustCredits;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(AdjustCredits this_, AdjustCredits that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(AdjustCredits this_, AdjustCredits that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<AdjustCredits>
            {
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.I64 DeltaRW = new();
                internal static readonly SpacetimeDB.BSATN.String ReasonRW = new();

                public AdjustCredits Read(System.IO.BinaryReader reader) => new AdjustCredits
                {
                    OwnerKey = OwnerKeyRW.Read(reader),
                    Delta = DeltaRW.Read(reader),
                    Reason = ReasonRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, AdjustCredits value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<AdjustCredits>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(Delta), DeltaRW.GetAlgebraicType(registrar)),
                        new(nameof(Reason), ReasonRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<AdjustCredits>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class BuyBlueprint : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<BuyBlueprint>
        {
            [DataMember(Name = "buyer_key")]
            public string BuyerKey;
            [DataMember(Name = "into_container")]
            public ulong IntoContainer;
            [DataMember(Name = "blueprint_id")]
            public string BlueprintId;
            [DataMember(Name = "price")]
            public long Price;

            public BuyBlueprint(
                string BuyerKey,
                ulong IntoContainer,
                string BlueprintId,
                long Price
            )
            {
                this.BuyerKey = BuyerKey;
                this.IntoContainer = IntoContainer;
                this.BlueprintId = BlueprintId;
                this.Price = Price;
            }

            public BuyBlueprint()
            {
                this.BuyerKey = "";
                this.BlueprintId = "";
            }

            string IReducerArgs.ReducerName => "buy_blueprint";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"BuyBlueprint {{ BuyerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(BuyerKey)}, IntoContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(IntoContainer)}, BlueprintId = {SpacetimeDB.BSATN.StringUtil.GenericToString(BlueprintId)}, Price = {SpacetimeDB.BSATN.StringUtil.GenericToString(Price)} }}";

            public override int GetHashCode()
            {
                int hashCode = (BuyerKey == null ? 0 : BuyerKey.GetHashCode());
                hashCode ^= IntoContainer.GetHashCode();
                hashCode ^= (BlueprintId == null ? 0 : BlueprintId.GetHashCode());
                hashCode ^= Price.GetHashCode();
                return hashCode;
            }

            public bool Equals(BuyBlueprint that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var BuyerKeyEquals = BuyerKey == null ? that.BuyerKey == null : BuyerKey.Equals(that.BuyerKey);
                var IntoContainerEquals = IntoContainer.Equals(that.IntoContainer);
                var BlueprintIdEquals = BlueprintId == null ? that.BlueprintId == null : BlueprintId.Equals(that.BlueprintId);
                var PriceEquals = Price.Equals(that.Price);
                return BuyerKeyEquals && IntoContainerEquals && BlueprintIdEquals && PriceEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as BuyBlueprint;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(BuyBlueprint this_, BuyBlueprint that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(BuyBlueprint this_, BuyBlueprint that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<BuyBlueprint>
            {
                internal static readonly SpacetimeDB.BSATN.String BuyerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 IntoContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.String BlueprintIdRW = new();
                internal static readonly SpacetimeDB.BSATN.I64 PriceRW = new();

                public BuyBlueprint Read(System.IO.BinaryReader reader) => new BuyBlueprint
                {
                    BuyerKey = BuyerKeyRW.Read(reader),
                    IntoContainer = IntoContainerRW.Read(reader),
                    BlueprintId = BlueprintIdRW.Read(reader),
                    Price = PriceRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, BuyBlueprint value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<BuyBlueprint>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(BuyerKey), BuyerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(IntoContainer), IntoContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(BlueprintId), BlueprintIdRW.GetAlgebraicType(registrar)),
                        new(nameof(Price), PriceRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<BuyBlueprint>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class BuyItems : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<BuyItems>
        {
            [DataMember(Name = "buyer_key")]
            public string BuyerKey;
            [DataMember(Name = "into_container")]
            public ulong IntoContainer;
            [DataMember(Name = "items")]
            public ItemAmount Items;
            [DataMember(Name = "unit_price")]
            public long UnitPrice;

            public BuyItems(
                string BuyerKey,
                ulong IntoContainer,
                ItemAmount Items,
                long UnitPrice
            )
            {
                this.BuyerKey = BuyerKey;
                this.IntoContainer = IntoContainer;
                this.Items = Items;
                this.UnitPrice = UnitPrice;
            }

            public BuyItems()
            {
                this.BuyerKey = "";
                this.Items = new ItemAmount();
            }

            string IReducerArgs.ReducerName => "buy_items";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"BuyItems {{ BuyerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(BuyerKey)}, IntoContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(IntoContainer)}, Items = {SpacetimeDB.BSATN.StringUtil.GenericToString(Items)}, UnitPrice = {SpacetimeDB.BSATN.StringUtil.GenericToString(UnitPrice)} }}";

            public override int GetHashCode()
            {
                int hashCode = (BuyerKey == null ? 0 : BuyerKey.GetHashCode());
                hashCode ^= IntoContainer.GetHashCode();
                hashCode ^= (Items == null ? 0 : Items.GetHashCode());
                hashCode ^= UnitPrice.GetHashCode();
                return hashCode;
            }

            public bool Equals(BuyItems that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var BuyerKeyEquals = BuyerKey == null ? that.BuyerKey == null : BuyerKey.Equals(that.BuyerKey);
                var IntoContainerEquals = IntoContainer.Equals(that.IntoContainer);
                var ItemsEquals = Items == null ? that.Items == null : Items.Equals(that.Items);
                var UnitPriceEquals = UnitPrice.Equals(that.UnitPrice);
                return BuyerKeyEquals && IntoContainerEquals && ItemsEquals && UnitPriceEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as BuyItems;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(BuyItems this_, BuyItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(BuyItems this_, BuyItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<BuyItems>
            {
                internal static readonly SpacetimeDB.BSATN.String BuyerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 IntoContainerRW = new();
                internal static readonly ItemAmount.BSATN ItemsRW = new();
                internal static readonly SpacetimeDB.BSATN.I64 UnitPriceRW = new();

                public BuyItems Read(System.IO.BinaryReader reader) => new BuyItems
                {
                    BuyerKey = BuyerKeyRW.Read(reader),
                    IntoContainer = IntoContainerRW.Read(reader),
                    Items = ItemsRW.Read(reader),
                    UnitPrice = UnitPriceRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, BuyItems value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<BuyItems>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(BuyerKey), BuyerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(IntoContainer), IntoContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(Items), ItemsRW.GetAlgebraicType(registrar)),
                        new(nameof(UnitPrice), UnitPriceRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<BuyItems>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class CheckBuild : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<CheckBuild>
        {
            [DataMember(Name = "scope")]
            public string Scope;
            [DataMember(Name = "x")]
            public float X;
            [DataMember(Name = "z")]
            public float Z;
            [DataMember(Name = "radius")]
            public float Radius;
            [DataMember(Name = "builders")]
            public List<string> Builders;

            public CheckBuild(
                string Scope,
                float X,
                float Z,
                float Radius,
                List<string> Builders
            )
            {
                this.Scope = Scope;
                this.X = X;
                this.Z = Z;
                this.Radius = Radius;
                this.Builders = Builders;
            }

            public CheckBuild()
            {
                this.Scope = "";
                this.Builders = new List<string>();
            }

            string IReducerArgs.ReducerName => "check_build";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"CheckBuild {{ Scope = {SpacetimeDB.BSATN.StringUtil.GenericToString(Scope)}, X = {SpacetimeDB.BSATN.StringUtil.GenericToString(X)}, Z = {SpacetimeDB.BSATN.StringUtil.GenericToString(Z)}, Radius = {SpacetimeDB.BSATN.StringUtil.GenericToString(Radius)}, Builders = {SpacetimeDB.BSATN.StringUtil.GenericToString(Builders)} }}";

            public override int GetHashCode()
            {
                int hashCode = (Scope == null ? 0 : Scope.GetHashCode());
                hashCode ^= X.GetHashCode();
                hashCode ^= Z.GetHashCode();
                hashCode ^= Radius.GetHashCode();
                if (Builders != null)
                {
                    var buildersHash = new System.HashCode();
                    foreach (var item in Builders)
                    {
                        buildersHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode ^= buildersHash.ToHashCode();
                }
                return hashCode;
            }

            public bool Equals(CheckBuild that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var ScopeEquals = Scope == null ? that.Scope == null : Scope.Equals(that.Scope);
                var XEquals = X.Equals(that.X);
                var ZEquals = Z.Equals(that.Z);
                var RadiusEquals = Radius.Equals(that.Radius);
                var BuildersEquals = true;
                if (Builders == null || that.Builders == null)
                {
                    BuildersEquals = Builders == that.Builders;
                }
                else if (Builders.Count != that.Builders.Count)
                {
                    BuildersEquals = false;
                }
                else
                {
                    for (int i = 0; i < Builders.Count; i++)
                    {
                        var mine = Builders[i];
                        var theirs = that.Builders[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            BuildersEquals = false;
                            break;
                        }
                    }
                }
                return ScopeEquals && XEquals && ZEquals && RadiusEquals && BuildersEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as CheckBuild;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(CheckBuild this_, CheckBuild that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(CheckBuild this_, CheckBuild that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<CheckBuild>
            {
                internal static readonly SpacetimeDB.BSATN.String ScopeRW = new();
                internal static readonly SpacetimeDB.BSATN.F32 XRW = new();
                internal static readonly SpacetimeDB.BSATN.F32 ZRW = new();
                internal static readonly SpacetimeDB.BSATN.F32 RadiusRW = new();
                internal static readonly SpacetimeDB.BSATN.List<string, SpacetimeDB.BSATN.String> BuildersRW = new();

                public CheckBuild Read(System.IO.BinaryReader reader) => new CheckBuild
                {
                    Scope = ScopeRW.Read(reader),
                    X = XRW.Read(reader),
                    Z = ZRW.Read(reader),
                    Radius = RadiusRW.Read(reader),
                    Builders = BuildersRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, CheckBuild value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<CheckBuild>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(Scope), ScopeRW.GetAlgebraicType(registrar)),
                        new(nameof(X), XRW.GetAlgebraicType(registrar)),
                        new(nameof(Z), ZRW.GetAlgebraicType(registrar)),
                        new(nameof(Radius), RadiusRW.GetAlgebraicType(registrar)),
                        new(nameof(Builders), BuildersRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<CheckBuild>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class ClearCamp : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<ClearCamp>
        {
            [DataMember(Name = "camp_id")]
            public string CampId;
            [DataMember(Name = "clear_id")]
            public string ClearId;
            [DataMember(Name = "credits")]
            public List<CampCredit> Credits;

            public ClearCamp(
                string CampId,
                string ClearId,
                List<CampCredit> Credits
            )
            {
                this.CampId = CampId;
                this.ClearId = ClearId;
                this.Credits = Credits;
            }

            public ClearCamp()
            {
                this.CampId = "";
                this.ClearId = "";
                this.Credits = new List<CampCredit>();
            }

            string IReducerArgs.ReducerName => "clear_camp";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"ClearCamp {{ CampId = {SpacetimeDB.BSATN.StringUtil.GenericToString(CampId)}, ClearId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ClearId)}, Credits = {SpacetimeDB.BSATN.StringUtil.GenericToString(Credits)} }}";

            public override int GetHashCode()
            {
                int hashCode = (CampId == null ? 0 : CampId.GetHashCode());
                hashCode ^= (ClearId == null ? 0 : ClearId.GetHashCode());
                if (Credits != null)
                {
                    var creditsHash = new System.HashCode();
                    foreach (var item in Credits)
                    {
                        creditsHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode ^= creditsHash.ToHashCode();
                }
                return hashCode;
            }

            public bool Equals(ClearCamp that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var CampIdEquals = CampId == null ? that.CampId == null : CampId.Equals(that.CampId);
                var ClearIdEquals = ClearId == null ? that.ClearId == null : ClearId.Equals(that.ClearId);
                var CreditsEquals = true;
                if (Credits == null || that.Credits == null)
                {
                    CreditsEquals = Credits == that.Credits;
                }
                else if (Credits.Count != that.Credits.Count)
                {
                    CreditsEquals = false;
                }
                else
                {
                    for (int i = 0; i < Credits.Count; i++)
                    {
                        var mine = Credits[i];
                        var theirs = that.Credits[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            CreditsEquals = false;
                            break;
                        }
                    }
                }
                return CampIdEquals && ClearIdEquals && CreditsEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as ClearCamp;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(ClearCamp this_, ClearCamp that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(ClearCamp this_, ClearCamp that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<ClearCamp>
            {
                internal static readonly SpacetimeDB.BSATN.String CampIdRW = new();
                internal static readonly SpacetimeDB.BSATN.String ClearIdRW = new();
                internal static readonly SpacetimeDB.BSATN.List<CampCredit, CampCredit.BSATN> CreditsRW = new();

                public ClearCamp Read(System.IO.BinaryReader reader) => new ClearCamp
                {
                    CampId = CampIdRW.Read(reader),
                    ClearId = ClearIdRW.Read(reader),
                    Credits = CreditsRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, ClearCamp value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<ClearCamp>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(CampId), CampIdRW.GetAlgebraicType(registrar)),
                        new(nameof(ClearId), ClearIdRW.GetAlgebraicType(registrar)),
                        new(nameof(Credits), CreditsRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<ClearCamp>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class CollapseContainer : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<CollapseContainer>
        {
            [DataMember(Name = "id")]
            public ulong Id;
            [DataMember(Name = "into_container")]
            public ulong IntoContainer;
            [DataMember(Name = "item")]
            public ItemAmount Item;

            public CollapseContainer(
                ulong Id,
                ulong IntoContainer,
                ItemAmount Item
            )
            {
                this.Id = Id;
                this.IntoContainer = IntoContainer;
                this.Item = Item;
            }

            public CollapseContainer()
            {
                this.Item = new ItemAmount();
            }

            string IReducerArgs.ReducerName => "collapse_container";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"CollapseContainer {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, IntoContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(IntoContainer)}, Item = {SpacetimeDB.BSATN.StringUtil.GenericToString(Item)} }}";

            public override int GetHashCode()
            {
                int hashCode = Id.GetHashCode();
                hashCode ^= IntoContainer.GetHashCode();
                hashCode ^= (Item == null ? 0 : Item.GetHashCode());
                return hashCode;
            }

            public bool Equals(CollapseContainer that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var IdEquals = Id.Equals(that.Id);
                var IntoContainerEquals = IntoContainer.Equals(that.IntoContainer);
                var ItemEquals = Item == null ? that.Item == null : Item.Equals(that.Item);
                return IdEquals && IntoContainerEquals && ItemEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as CollapseContainer;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(CollapseContainer this_, CollapseContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(CollapseContainer this_, CollapseContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<CollapseContainer>
            {
                internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 IntoContainerRW = new();
                internal static readonly ItemAmount.BSATN ItemRW = new();

                public CollapseContainer Read(System.IO.BinaryReader reader) => new CollapseContainer
                {
                    Id = IdRW.Read(reader),
                    IntoContainer = IntoContainerRW.Read(reader),
                    Item = ItemRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, CollapseContainer value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<CollapseContainer>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                        new(nameof(IntoContainer), IntoContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(Item), ItemRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<CollapseContainer>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class Craft : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<Craft>
        {
            [DataMember(Name = "data_container")]
            public ulong DataContainer;
            [DataMember(Name = "blueprint_id")]
            public string BlueprintId;
            [DataMember(Name = "input_container")]
            public ulong InputContainer;
            [DataMember(Name = "output_container")]
            public ulong OutputContainer;
            [DataMember(Name = "inputs")]
            public List<ItemAmount> Inputs;
            [DataMember(Name = "outputs")]
            public List<ItemAmount> Outputs;
            [DataMember(Name = "times")]
            public uint Times;

            public Craft(
                ulong DataContainer,
                string BlueprintId,
                ulong InputContainer,
                ulong OutputContainer,
                List<ItemAmount> Inputs,
                List<ItemAmount> Outputs,
                uint Times
            )
            {
                this.DataContainer = DataContainer;
                this.BlueprintId = BlueprintId;
                this.InputContainer = InputContainer;
                this.OutputContainer = OutputContainer;
                this.Inputs = Inputs;
                this.Outputs = Outputs;
                this.Times = Times;
            }

            public Craft()
            {
                this.BlueprintId = "";
                this.Inputs = new List<ItemAmount>();
                this.Outputs = new List<ItemAmount>();
            }

            string IReducerArgs.ReducerName => "craft";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"Craft {{ DataContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(DataContainer)}, BlueprintId = {SpacetimeDB.BSATN.StringUtil.GenericToString(BlueprintId)}, InputContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(InputContainer)}, OutputContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(OutputContainer)}, Inputs = {SpacetimeDB.BSATN.StringUtil.GenericToString(Inputs)}, Outputs = {SpacetimeDB.BSATN.StringUtil.GenericToString(Outputs)}, Times = {SpacetimeDB.BSATN.StringUtil.GenericToString(Times)} }}";

            public override int GetHashCode()
            {
                int hashCode = DataContainer.GetHashCode();
                hashCode ^= (BlueprintId == null ? 0 : BlueprintId.GetHashCode());
                hashCode ^= InputContainer.GetHashCode();
                hashCode ^= OutputContainer.GetHashCode();
                if (Inputs != null)
                {
                    var inputsHash = new System.HashCode();
                    foreach (var item in Inputs)
                    {
                        inputsHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode ^= inputsHash.ToHashCode();
                }
                if (Outputs != null)
                {
                    var outputsHash = new System.HashCode();
                    foreach (var item in Outputs)
                    {
                        outputsHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode ^= outputsHash.ToHashCode();
                }
                hashCode ^= Times.GetHashCode();
                return hashCode;
            }

            public bool Equals(Craft that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var DataContainerEquals = DataContainer.Equals(that.DataContainer);
                var BlueprintIdEquals = BlueprintId == null ? that.BlueprintId == null : BlueprintId.Equals(that.BlueprintId);
                var InputContainerEquals = InputContainer.Equals(that.InputContainer);
                var OutputContainerEquals = OutputContainer.Equals(that.OutputContainer);
                var InputsEquals = true;
                if (Inputs == null || that.Inputs == null)
                {
                    InputsEquals = Inputs == that.Inputs;
                }
                else if (Inputs.Count != that.Inputs.Count)
                {
                    InputsEquals = false;
                }
                else
                {
                    for (int i = 0; i < Inputs.Count; i++)
                    {
                        var mine = Inputs[i];
                        var theirs = that.Inputs[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            InputsEquals = false;
                            break;
                        }
                    }
                }
                var OutputsEquals = true;
                if (Outputs == null || that.Outputs == null)
                {
                    OutputsEquals = Outputs == that.Outputs;
                }
                else if (Outputs.Count != that.Outputs.Count)
                {
                    OutputsEquals = false;
                }
                else
                {
                    for (int i = 0; i < Outputs.Count; i++)
                    {
                        var mine = Outputs[i];
                        var theirs = that.Outputs[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            OutputsEquals = false;
                            break;
                        }
                    }
                }
                var TimesEquals = Times.Equals(that.Times);
                return DataContainerEquals && BlueprintIdEquals && InputContainerEquals && OutputContainerEquals && InputsEquals && OutputsEquals && TimesEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as Craft;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(Craft this_, Craft that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(Craft this_, Craft that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<Craft>
            {
                internal static readonly SpacetimeDB.BSATN.U64 DataContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.String BlueprintIdRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 InputContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 OutputContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.List<ItemAmount, ItemAmount.BSATN> InputsRW = new();
                internal static readonly SpacetimeDB.BSATN.List<ItemAmount, ItemAmount.BSATN> OutputsRW = new();
                internal static readonly SpacetimeDB.BSATN.U32 TimesRW = new();

                public Craft Read(System.IO.BinaryReader reader) => new Craft
                {
                    DataContainer = DataContainerRW.Read(reader),
                    BlueprintId = BlueprintIdRW.Read(reader),
                    InputContainer = InputContainerRW.Read(reader),
                    OutputContainer = OutputContainerRW.Read(reader),
                    Inputs = InputsRW.Read(reader),
                    Outputs = OutputsRW.Read(reader),
                    Times = TimesRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, Craft value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<Craft>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(DataContainer), DataContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(BlueprintId), BlueprintIdRW.GetAlgebraicType(registrar)),
                        new(nameof(InputContainer), InputContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(OutputContainer), OutputContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(Inputs), InputsRW.GetAlgebraicType(registrar)),
                        new(nameof(Outputs), OutputsRW.GetAlgebraicType(registrar)),
                        new(nameof(Times), TimesRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<Craft>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class DefineItems : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<DefineItems>
        {
            [DataMember(Name = "items")]
            public List<ItemSize> Items;

            public DefineItems(
                List<ItemSize> Items
            )
            {
                this.Items = Items;
            }

            public DefineItems()
            {
                this.Items = new List<ItemSize>();
            }

            string IReducerArgs.ReducerName => "define_items";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"DefineItems {{ Items = {SpacetimeDB.BSATN.StringUtil.GenericToString(Items)} }}";

            public override int GetHashCode()
            {
                int hashCode = 0;
                if (Items != null)
                {
                    var itemsHash = new System.HashCode();
                    foreach (var item in Items)
                    {
                        itemsHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode = itemsHash.ToHashCode();
                }
                return hashCode;
            }

            public bool Equals(DefineItems that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var ItemsEquals = true;
                if (Items == null || that.Items == null)
                {
                    ItemsEquals = Items == that.Items;
                }
                else if (Items.Count != that.Items.Count)
                {
                    ItemsEquals = false;
                }
                else
                {
                    for (int i = 0; i < Items.Count; i++)
                    {
                        var mine = Items[i];
                        var theirs = that.Items[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            ItemsEquals = false;
                            break;
                        }
                    }
                }
                return ItemsEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as DefineItems;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(DefineItems this_, DefineItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(DefineItems this_, DefineItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<DefineItems>
            {
                internal static readonly SpacetimeDB.BSATN.List<ItemSize, ItemSize.BSATN> ItemsRW = new();

                public DefineItems Read(System.IO.BinaryReader reader) => new DefineItems
                {
                    Items = ItemsRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, DefineItems value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<DefineItems>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(Items), ItemsRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<DefineItems>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class DeleteContainer : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<DeleteContainer>
        {
            [DataMember(Name = "id")]
            public ulong Id;
            [DataMember(Name = "move_to")]
            public ulong MoveTo;
            [DataMember(Name = "only_if_empty")]
            public bool OnlyIfEmpty;

            public DeleteContainer(
                ulong Id,
                ulong MoveTo,
                bool OnlyIfEmpty
            )
            {
                this.Id = Id;
                this.MoveTo = MoveTo;
                this.OnlyIfEmpty = OnlyIfEmpty;
            }

            public DeleteContainer()
            {
            }

            string IReducerArgs.ReducerName => "delete_container";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"DeleteContainer {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, MoveTo = {SpacetimeDB.BSATN.StringUtil.GenericToString(MoveTo)}, OnlyIfEmpty = {SpacetimeDB.BSATN.StringUtil.GenericToString(OnlyIfEmpty)} }}";

            public override int GetHashCode()
            {
                int hashCode = Id.GetHashCode();
                hashCode ^= MoveTo.GetHashCode();
                hashCode ^= OnlyIfEmpty.GetHashCode();
                return hashCode;
            }

            public bool Equals(DeleteContainer that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var IdEquals = Id.Equals(that.Id);
                var MoveToEquals = MoveTo.Equals(that.MoveTo);
                var OnlyIfEmptyEquals = OnlyIfEmpty.Equals(that.OnlyIfEmpty);
                return IdEquals && MoveToEquals && OnlyIfEmptyEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as DeleteContainer;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(DeleteContainer this_, DeleteContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(DeleteContainer this_, DeleteContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<DeleteContainer>
            {
                internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 MoveToRW = new();
                internal static readonly SpacetimeDB.BSATN.Bool OnlyIfEmptyRW = new();

                public DeleteContainer Read(System.IO.BinaryReader reader) => new DeleteContainer
                {
                    Id = IdRW.Read(reader),
                    MoveTo = MoveToRW.Read(reader),
                    OnlyIfEmpty = OnlyIfEmptyRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, DeleteContainer value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<DeleteContainer>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                        new(nameof(MoveTo), MoveToRW.GetAlgebraicType(registrar)),
                        new(nameof(OnlyIfEmpty), OnlyIfEmptyRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<DeleteContainer>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class DeliverContract : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<DeliverContract>
        {
            [DataMember(Name = "contract_id")]
            public ulong ContractId;
            [DataMember(Name = "owner_key")]
            public string OwnerKey;
            [DataMember(Name = "deliveries")]
            public List<ContractDelivery> Deliveries;
            [DataMember(Name = "payees")]
            public List<string> Payees;
            [DataMember(Name = "blueprint_into")]
            public ulong BlueprintInto;

            public DeliverContract(
                ulong ContractId,
                string OwnerKey,
                List<ContractDelivery> Deliveries,
                List<string> Payees,
                ulong BlueprintInto
            )
            {
                this.ContractId = ContractId;
                this.OwnerKey = OwnerKey;
                this.Deliveries = Deliveries;
                this.Payees = Payees;
                this.BlueprintInto = BlueprintInto;
            }

            public DeliverContract()
            {
                this.OwnerKey = "";
                this.Deliveries = new List<ContractDelivery>();
                this.Payees = new List<string>();
            }

            string IReducerArgs.ReducerName => "deliver_contract";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"DeliverContract {{ ContractId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ContractId)}, OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, Deliveries = {SpacetimeDB.BSATN.StringUtil.GenericToString(Deliveries)}, Payees = {SpacetimeDB.BSATN.StringUtil.GenericToString(Payees)}, BlueprintInto = {SpacetimeDB.BSATN.StringUtil.GenericToString(BlueprintInto)} }}";

            public override int GetHashCode()
            {
                int hashCode = ContractId.GetHashCode();
                hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                if (Deliveries != null)
                {
                    var deliveriesHash = new System.HashCode();
                    foreach (var item in Deliveries)
                    {
                        deliveriesHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode ^= deliveriesHash.ToHashCode();
                }
                if (Payees != null)
                {
                    var payeesHash = new System.HashCode();
                    foreach (var item in Payees)
                    {
                        payeesHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode ^= payeesHash.ToHashCode();
                }
                hashCode ^= BlueprintInto.GetHashCode();
                return hashCode;
            }

            public bool Equals(DeliverContract that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var ContractIdEquals = ContractId.Equals(that.ContractId);
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                var DeliveriesEquals = true;
                if (Deliveries == null || that.Deliveries == null)
                {
                    DeliveriesEquals = Deliveries == that.Deliveries;
                }
                else if (Deliveries.Count != that.Deliveries.Count)
                {
                    DeliveriesEquals = false;
                }
                else
                {
                    for (int i = 0; i < Deliveries.Count; i++)
                    {
                        var mine = Deliveries[i];
                        var theirs = that.Deliveries[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            DeliveriesEquals = false;
                            break;
                        }
                    }
                }
                var PayeesEquals = true;
                if (Payees == null || that.Payees == null)
                {
                    PayeesEquals = Payees == that.Payees;
                }
                else if (Payees.Count != that.Payees.Count)
                {
                    PayeesEquals = false;
                }
                else
                {
                    for (int i = 0; i < Payees.Count; i++)
                    {
                        var mine = Payees[i];
                        var theirs = that.Payees[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            PayeesEquals = false;
                            break;
                        }
                    }
                }
                var BlueprintIntoEquals = BlueprintInto.Equals(that.BlueprintInto);
                return ContractIdEquals && OwnerKeyEquals && DeliveriesEquals && PayeesEquals && BlueprintIntoEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as DeliverContract;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(DeliverContract this_, DeliverContract that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(DeliverContract this_, DeliverContract that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<DeliverContract>
            {
                internal static readonly SpacetimeDB.BSATN.U64 ContractIdRW = new();
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.List<ContractDelivery, ContractDelivery.BSATN> DeliveriesRW = new();
                internal static readonly SpacetimeDB.BSATN.List<string, SpacetimeDB.BSATN.String> PayeesRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 BlueprintIntoRW = new();

                public DeliverContract Read(System.IO.BinaryReader reader) => new DeliverContract
                {
                    ContractId = ContractIdRW.Read(reader),
                    OwnerKey = OwnerKeyRW.Read(reader),
                    Deliveries = DeliveriesRW.Read(reader),
                    Payees = PayeesRW.Read(reader),
                    BlueprintInto = BlueprintIntoRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, DeliverContract value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<DeliverContract>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(ContractId), ContractIdRW.GetAlgebraicType(registrar)),
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(Deliveries), DeliveriesRW.GetAlgebraicType(registrar)),
                        new(nameof(Payees), PayeesRW.GetAlgebraicType(registrar)),
                        new(nameof(BlueprintInto), BlueprintIntoRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<DeliverContract>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class EnsureContainer : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<EnsureContainer>
        {
            [DataMember(Name = "id")]
            public ulong Id;
            [DataMember(Name = "kind")]
            public ContainerKind Kind;
            [DataMember(Name = "owner_key")]
            public string OwnerKey;
            [DataMember(Name = "volume_capacity")]
            public ulong VolumeCapacity;
            [DataMember(Name = "data_capacity")]
            public ulong DataCapacity;

            public EnsureContainer(
                ulong Id,
                ContainerKind Kind,
                string OwnerKey,
                ulong VolumeCapacity,
                ulong DataCapacity
            )
            {
                this.Id = Id;
                this.Kind = Kind;
                this.OwnerKey = OwnerKey;
                this.VolumeCapacity = VolumeCapacity;
                this.DataCapacity = DataCapacity;
            }

            public EnsureContainer()
            {
                this.OwnerKey = "";
            }

            string IReducerArgs.ReducerName => "ensure_container";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"EnsureContainer {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, Kind = {SpacetimeDB.BSATN.StringUtil.GenericToString(Kind)}, OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, VolumeCapacity = {SpacetimeDB.BSATN.StringUtil.GenericToString(VolumeCapacity)}, DataCapacity = {SpacetimeDB.BSATN.StringUtil.GenericToString(DataCapacity)} }}";

            public override int GetHashCode()
            {
                int hashCode = Id.GetHashCode();
                hashCode ^= Kind.GetHashCode();
                hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                hashCode ^= VolumeCapacity.GetHashCode();
                hashCode ^= DataCapacity.GetHashCode();
                return hashCode;
            }

            public bool Equals(EnsureContainer that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var IdEquals = Id.Equals(that.Id);
                var KindEquals = Kind.Equals(that.Kind);
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                var VolumeCapacityEquals = VolumeCapacity.Equals(that.VolumeCapacity);
                var DataCapacityEquals = DataCapacity.Equals(that.DataCapacity);
                return IdEquals && KindEquals && OwnerKeyEquals && VolumeCapacityEquals && DataCapacityEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as EnsureContainer;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(EnsureContainer this_, EnsureContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(EnsureContainer this_, EnsureContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<EnsureContainer>
            {
                internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
                internal static readonly SpacetimeDB.BSATN.Enum<ContainerKind> KindRW = new();
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 VolumeCapacityRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 DataCapacityRW = new();

                public EnsureContainer Read(System.IO.BinaryReader reader) => new EnsureContainer
                {
                    Id = IdRW.Read(reader),
                    Kind = KindRW.Read(reader),
                    OwnerKey = OwnerKeyRW.Read(reader),
                    VolumeCapacity = VolumeCapacityRW.Read(reader),
                    DataCapacity = DataCapacityRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, EnsureContainer value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<EnsureContainer>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                        new(nameof(Kind), KindRW.GetAlgebraicType(registrar)),
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(VolumeCapacity), VolumeCapacityRW.GetAlgebraicType(registrar)),
                        new(nameof(DataCapacity), DataCapacityRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<EnsureContainer>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class EquipGear : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<EquipGear>
        {
            [DataMember(Name = "from_container")]
            public ulong FromContainer;
            [DataMember(Name = "gear_container")]
            public ulong GearContainer;
            [DataMember(Name = "item_id")]
            public string ItemId;
            [DataMember(Name = "enlarge_container")]
            public ulong EnlargeContainer;
            [DataMember(Name = "volume_bonus")]
            public ulong VolumeBonus;
            [DataMember(Name = "data_bonus")]
            public ulong DataBonus;

            public EquipGear(
                ulong FromContainer,
                ulong GearContainer,
                string ItemId,
                ulong EnlargeContainer,
                ulong VolumeBonus,
                ulong DataBonus
            )
            {
                this.FromContainer = FromContainer;
                this.GearContainer = GearContainer;
                this.ItemId = ItemId;
                this.EnlargeContainer = EnlargeContainer;
                this.VolumeBonus = VolumeBonus;
                this.DataBonus = DataBonus;
            }

            public EquipGear()
            {
                this.ItemId = "";
            }

            string IReducerArgs.ReducerName => "equip_gear";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"EquipGear {{ FromContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(FromContainer)}, GearContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(GearContainer)}, ItemId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ItemId)}, EnlargeContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(EnlargeContainer)}, VolumeBonus = {SpacetimeDB.BSATN.StringUtil.GenericToString(VolumeBonus)}, DataBonus = {SpacetimeDB.BSATN.StringUtil.GenericToString(DataBonus)} }}";

            public override int GetHashCode()
            {
                int hashCode = FromContainer.GetHashCode();
                hashCode ^= GearContainer.GetHashCode();
                hashCode ^= (ItemId == null ? 0 : ItemId.GetHashCode());
                hashCode ^= EnlargeContainer.GetHashCode();
                hashCode ^= VolumeBonus.GetHashCode();
                hashCode ^= DataBonus.GetHashCode();
                return hashCode;
            }

            public bool Equals(EquipGear that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var FromContainerEquals = FromContainer.Equals(that.FromContainer);
                var GearContainerEquals = GearContainer.Equals(that.GearContainer);
                var ItemIdEquals = ItemId == null ? that.ItemId == null : ItemId.Equals(that.ItemId);
                var EnlargeContainerEquals = EnlargeContainer.Equals(that.EnlargeContainer);
                var VolumeBonusEquals = VolumeBonus.Equals(that.VolumeBonus);
                var DataBonusEquals = DataBonus.Equals(that.DataBonus);
                return FromContainerEquals && GearContainerEquals && ItemIdEquals && EnlargeContainerEquals && VolumeBonusEquals && DataBonusEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as EquipGear;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(EquipGear this_, EquipGear that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(EquipGear this_, EquipGear that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<EquipGear>
            {
                internal static readonly SpacetimeDB.BSATN.U64 FromContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 GearContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.String ItemIdRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 EnlargeContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 VolumeBonusRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 DataBonusRW = new();

                public EquipGear Read(System.IO.BinaryReader reader) => new EquipGear
                {
                    FromContainer = FromContainerRW.Read(reader),
                    GearContainer = GearContainerRW.Read(reader),
                    ItemId = ItemIdRW.Read(reader),
                    EnlargeContainer = EnlargeContainerRW.Read(reader),
                    VolumeBonus = VolumeBonusRW.Read(reader),
                    DataBonus = DataBonusRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, EquipGear value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<EquipGear>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(FromContainer), FromContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(GearContainer), GearContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(ItemId), ItemIdRW.GetAlgebraicType(registrar)),
                        new(nameof(EnlargeContainer), EnlargeContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(VolumeBonus), VolumeBonusRW.GetAlgebraicType(registrar)),
                        new(nameof(DataBonus), DataBonusRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<EquipGear>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class ExpandContainer : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<ExpandContainer>
        {
            [DataMember(Name = "from_container")]
            public ulong FromContainer;
            [DataMember(Name = "item")]
            public ItemAmount Item;
            [DataMember(Name = "id")]
            public ulong Id;
            [DataMember(Name = "kind")]
            public ContainerKind Kind;
            [DataMember(Name = "owner_key")]
            public string OwnerKey;
            [DataMember(Name = "volume_capacity")]
            public ulong VolumeCapacity;
            [DataMember(Name = "data_capacity")]
            public ulong DataCapacity;

            public ExpandContainer(
                ulong FromContainer,
                ItemAmount Item,
                ulong Id,
                ContainerKind Kind,
                string OwnerKey,
                ulong VolumeCapacity,
                ulong DataCapacity
            )
            {
                this.FromContainer = FromContainer;
                this.Item = Item;
                this.Id = Id;
                this.Kind = Kind;
                this.OwnerKey = OwnerKey;
                this.VolumeCapacity = VolumeCapacity;
                this.DataCapacity = DataCapacity;
            }

            public ExpandContainer()
            {
                this.Item = new ItemAmount();
                this.OwnerKey = "";
            }

            string IReducerArgs.ReducerName => "expand_container";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"ExpandContainer {{ FromContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(FromContainer)}, Item = {SpacetimeDB.BSATN.StringUtil.GenericToString(Item)}, Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, Kind = {SpacetimeDB.BSATN.StringUtil.GenericToString(Kind)}, OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, VolumeCapacity = {SpacetimeDB.BSATN.StringUtil.GenericToString(VolumeCapacity)}, DataCapacity = {SpacetimeDB.BSATN.StringUtil.GenericToString(DataCapacity)} }}";

            public override int GetHashCode()
            {
                int hashCode = FromContainer.GetHashCode();
                hashCode ^= (Item == null ? 0 : Item.GetHashCode());
                hashCode ^= Id.GetHashCode();
                hashCode ^= Kind.GetHashCode();
                hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                hashCode ^= VolumeCapacity.GetHashCode();
                hashCode ^= DataCapacity.GetHashCode();
                return hashCode;
            }

            public bool Equals(ExpandContainer that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var FromContainerEquals = FromContainer.Equals(that.FromContainer);
                var ItemEquals = Item == null ? that.Item == null : Item.Equals(that.Item);
                var IdEquals = Id.Equals(that.Id);
                var KindEquals = Kind.Equals(that.Kind);
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                var VolumeCapacityEquals = VolumeCapacity.Equals(that.VolumeCapacity);
                var DataCapacityEquals = DataCapacity.Equals(that.DataCapacity);
                return FromContainerEquals && ItemEquals && IdEquals && KindEquals && OwnerKeyEquals && VolumeCapacityEquals && DataCapacityEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as ExpandContainer;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(ExpandContainer this_, ExpandContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(ExpandContainer this_, ExpandContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<ExpandContainer>
            {
                internal static readonly SpacetimeDB.BSATN.U64 FromContainerRW = new();
                internal static readonly ItemAmount.BSATN ItemRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
                internal static readonly SpacetimeDB.BSATN.Enum<ContainerKind> KindRW = new();
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 VolumeCapacityRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 DataCapacityRW = new();

                public ExpandContainer Read(System.IO.BinaryReader reader) => new ExpandContainer
                {
                    FromContainer = FromContainerRW.Read(reader),
                    Item = ItemRW.Read(reader),
                    Id = IdRW.Read(reader),
                    Kind = KindRW.Read(reader),
                    OwnerKey = OwnerKeyRW.Read(reader),
                    VolumeCapacity = VolumeCapacityRW.Read(reader),
                    DataCapacity = DataCapacityRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, ExpandContainer value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<ExpandContainer>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(FromContainer), FromContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(Item), ItemRW.GetAlgebraicType(registrar)),
                        new(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                        new(nameof(Kind), KindRW.GetAlgebraicType(registrar)),
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(VolumeCapacity), VolumeCapacityRW.GetAlgebraicType(registrar)),
                        new(nameof(DataCapacity), DataCapacityRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<ExpandContainer>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class GrantItems : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<GrantItems>
        {
            [DataMember(Name = "container_id")]
            public ulong ContainerId;
            [DataMember(Name = "items")]
            public ItemAmount Items;

            public GrantItems(
                ulong ContainerId,
                ItemAmount Items
            )
            {
                this.ContainerId = ContainerId;
                this.Items = Items;
            }

            public GrantItems()
            {
                this.Items = new ItemAmount();
            }

            string IReducerArgs.ReducerName => "grant_items";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"GrantItems {{ ContainerId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ContainerId)}, Items = {SpacetimeDB.BSATN.StringUtil.GenericToString(Items)} }}";

            public override int GetHashCode()
            {
                int hashCode = ContainerId.GetHashCode();
                hashCode ^= (Items == null ? 0 : Items.GetHashCode());
                return hashCode;
            }

            public bool Equals(GrantItems that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var ContainerIdEquals = ContainerId.Equals(that.ContainerId);
                var ItemsEquals = Items == null ? that.Items == null : Items.Equals(that.Items);
                return ContainerIdEquals && ItemsEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as GrantItems;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(GrantItems this_, GrantItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(GrantItems this_, GrantItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<GrantItems>
            {
                internal static readonly SpacetimeDB.BSATN.U64 ContainerIdRW = new();
                internal static readonly ItemAmount.BSATN ItemsRW = new();

                public GrantItems Read(System.IO.BinaryReader reader) => new GrantItems
                {
                    ContainerId = ContainerIdRW.Read(reader),
                    Items = ItemsRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, GrantItems value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<GrantItems>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(ContainerId), ContainerIdRW.GetAlgebraicType(registrar)),
                        new(nameof(Items), ItemsRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<GrantItems>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class LearnBlueprint : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<LearnBlueprint>
        {
            [DataMember(Name = "owner_key")]
            public string OwnerKey;
            [DataMember(Name = "blueprint_id")]
            public string BlueprintId;

            public LearnBlueprint(
                string OwnerKey,
                string BlueprintId
            )
            {
                this.OwnerKey = OwnerKey;
                this.BlueprintId = BlueprintId;
            }

            public LearnBlueprint()
            {
                this.OwnerKey = "";
                this.BlueprintId = "";
            }

            string IReducerArgs.ReducerName => "learn_blueprint";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"LearnBlueprint {{ OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, BlueprintId = {SpacetimeDB.BSATN.StringUtil.GenericToString(BlueprintId)} }}";

            public override int GetHashCode()
            {
                int hashCode = (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                hashCode ^= (BlueprintId == null ? 0 : BlueprintId.GetHashCode());
                return hashCode;
            }

            public bool Equals(LearnBlueprint that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                var BlueprintIdEquals = BlueprintId == null ? that.BlueprintId == null : BlueprintId.Equals(that.BlueprintId);
                return OwnerKeyEquals && BlueprintIdEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as LearnBlueprint;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(LearnBlueprint this_, LearnBlueprint that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(LearnBlueprint this_, LearnBlueprint that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<LearnBlueprint>
            {
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.String BlueprintIdRW = new();

                public LearnBlueprint Read(System.IO.BinaryReader reader) => new LearnBlueprint
                {
                    OwnerKey = OwnerKeyRW.Read(reader),
                    BlueprintId = BlueprintIdRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, LearnBlueprint value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<LearnBlueprint>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(BlueprintId), BlueprintIdRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<LearnBlueprint>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class MoveContracts : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<MoveContracts>
        {
            [DataMember(Name = "from_owner")]
            public string FromOwner;
            [DataMember(Name = "to_owner")]
            public string ToOwner;
            [DataMember(Name = "max_active")]
            public uint MaxActive;

            public MoveContracts(
                string FromOwner,
                string ToOwner,
                uint MaxActive
            )
            {
                this.FromOwner = FromOwner;
                this.ToOwner = ToOwner;
                this.MaxActive = MaxActive;
            }

            public MoveContracts()
            {
                this.FromOwner = "";
                this.ToOwner = "";
            }

            string IReducerArgs.ReducerName => "move_contracts";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"MoveContracts {{ FromOwner = {SpacetimeDB.BSATN.StringUtil.GenericToString(FromOwner)}, ToOwner = {SpacetimeDB.BSATN.StringUtil.GenericToString(ToOwner)}, MaxActive = {SpacetimeDB.BSATN.StringUtil.GenericToString(MaxActive)} }}";

            public override int GetHashCode()
            {
                int hashCode = (FromOwner == null ? 0 : FromOwner.GetHashCode());
                hashCode ^= (ToOwner == null ? 0 : ToOwner.GetHashCode());
                hashCode ^= MaxActive.GetHashCode();
                return hashCode;
            }

            public bool Equals(MoveContracts that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var FromOwnerEquals = FromOwner == null ? that.FromOwner == null : FromOwner.Equals(that.FromOwner);
                var ToOwnerEquals = ToOwner == null ? that.ToOwner == null : ToOwner.Equals(that.ToOwner);
                var MaxActiveEquals = MaxActive.Equals(that.MaxActive);
                return FromOwnerEquals && ToOwnerEquals && MaxActiveEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as MoveContracts;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(MoveContracts this_, MoveContracts that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(MoveContracts this_, MoveContracts that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<MoveContracts>
            {
                internal static readonly SpacetimeDB.BSATN.String FromOwnerRW = new();
                internal static readonly SpacetimeDB.BSATN.String ToOwnerRW = new();
                internal static readonly SpacetimeDB.BSATN.U32 MaxActiveRW = new();

                public MoveContracts Read(System.IO.BinaryReader reader) => new MoveContracts
                {
                    FromOwner = FromOwnerRW.Read(reader),
                    ToOwner = ToOwnerRW.Read(reader),
                    MaxActive = MaxActiveRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, MoveContracts value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<MoveContracts>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(FromOwner), FromOwnerRW.GetAlgebraicType(registrar)),
                        new(nameof(ToOwner), ToOwnerRW.GetAlgebraicType(registrar)),
                        new(nameof(MaxActive), MaxActiveRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<MoveContracts>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class PlaceClaim : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<PlaceClaim>
        {
            [DataMember(Name = "id")]
            public ulong Id;
            [DataMember(Name = "kind")]
            public ClaimKind Kind;
            [DataMember(Name = "owner_key")]
            public string OwnerKey;
            [DataMember(Name = "name")]
            public string Name;
            [DataMember(Name = "scope")]
            public string Scope;
            [DataMember(Name = "x")]
            public float X;
            [DataMember(Name = "y")]
            public float Y;
            [DataMember(Name = "z")]
            public float Z;
            [DataMember(Name = "radius")]
            public float Radius;
            [DataMember(Name = "take_from")]
            public ulong TakeFrom;
            [DataMember(Name = "cost")]
            public ItemAmount Cost;

            public PlaceClaim(
                ulong Id,
                ClaimKind Kind,
                string OwnerKey,
                string Name,
                string Scope,
                float X,
                float Y,
                float Z,
                float Radius,
                ulong TakeFrom,
                ItemAmount Cost
            )
            {
                this.Id = Id;
                this.Kind = Kind;
                this.OwnerKey = OwnerKey;
                this.Name = Name;
                this.Scope = Scope;
                this.X = X;
                this.Y = Y;
                this.Z = Z;
                this.Radius = Radius;
                this.TakeFrom = TakeFrom;
                this.Cost = Cost;
            }

            public PlaceClaim()
            {
                this.OwnerKey = "";
                this.Name = "";
                this.Scope = "";
                this.Cost = new ItemAmount();
            }

            string IReducerArgs.ReducerName => "place_claim";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"PlaceClaim {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, Kind = {SpacetimeDB.BSATN.StringUtil.GenericToString(Kind)}, OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, Name = {SpacetimeDB.BSATN.StringUtil.GenericToString(Name)}, Scope = {SpacetimeDB.BSATN.StringUtil.GenericToString(Scope)}, X = {SpacetimeDB.BSATN.StringUtil.GenericToString(X)}, Y = {SpacetimeDB.BSATN.StringUtil.GenericToString(Y)}, Z = {SpacetimeDB.BSATN.StringUtil.GenericToString(Z)}, Radius = {SpacetimeDB.BSATN.StringUtil.GenericToString(Radius)}, TakeFrom = {SpacetimeDB.BSATN.StringUtil.GenericToString(TakeFrom)}, Cost = {SpacetimeDB.BSATN.StringUtil.GenericToString(Cost)} }}";

            public override int GetHashCode()
            {
                int hashCode = Id.GetHashCode();
                hashCode ^= Kind.GetHashCode();
                hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                hashCode ^= (Name == null ? 0 : Name.GetHashCode());
                hashCode ^= (Scope == null ? 0 : Scope.GetHashCode());
                hashCode ^= X.GetHashCode();
                hashCode ^= Y.GetHashCode();
                hashCode ^= Z.GetHashCode();
                hashCode ^= Radius.GetHashCode();
                hashCode ^= TakeFrom.GetHashCode();
                hashCode ^= (Cost == null ? 0 : Cost.GetHashCode());
                return hashCode;
            }

            public bool Equals(PlaceClaim that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var IdEquals = Id.Equals(that.Id);
                var KindEquals = Kind.Equals(that.Kind);
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                var NameEquals = Name == null ? that.Name == null : Name.Equals(that.Name);
                var ScopeEquals = Scope == null ? that.Scope == null : Scope.Equals(that.Scope);
                var XEquals = X.Equals(that.X);
                var YEquals = Y.Equals(that.Y);
                var ZEquals = Z.Equals(that.Z);
                var RadiusEquals = Radius.Equals(that.Radius);
                var TakeFromEquals = TakeFrom.Equals(that.TakeFrom);
                var CostEquals = Cost == null ? that.Cost == null : Cost.Equals(that.Cost);
                return IdEquals && KindEquals && OwnerKeyEquals && NameEquals && ScopeEquals && XEquals && YEquals && ZEquals && RadiusEquals && TakeFromEquals && CostEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as PlaceClaim;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(PlaceClaim this_, PlaceClaim that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(PlaceClaim this_, PlaceClaim that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<PlaceClaim>
            {
                internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
                internal static readonly SpacetimeDB.BSATN.Enum<ClaimKind> KindRW = new();
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.String NameRW = new();
                internal static readonly SpacetimeDB.BSATN.String ScopeRW = new();
                internal static readonly SpacetimeDB.BSATN.F32 XRW = new();
                internal static readonly SpacetimeDB.BSATN.F32 YRW = new();
                internal static readonly SpacetimeDB.BSATN.F32 ZRW = new();
                internal static readonly SpacetimeDB.BSATN.F32 RadiusRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 TakeFromRW = new();
                internal static readonly ItemAmount.BSATN CostRW = new();

                public PlaceClaim Read(System.IO.BinaryReader reader) => new PlaceClaim
                {
                    Id = IdRW.Read(reader),
                    Kind = KindRW.Read(reader),
                    OwnerKey = OwnerKeyRW.Read(reader),
                    Name = NameRW.Read(reader),
                    Scope = ScopeRW.Read(reader),
                    X = XRW.Read(reader),
                    Y = YRW.Read(reader),
                    Z = ZRW.Read(reader),
                    Radius = RadiusRW.Read(reader),
                    TakeFrom = TakeFromRW.Read(reader),
                    Cost = CostRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, PlaceClaim value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<PlaceClaim>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                        new(nameof(Kind), KindRW.GetAlgebraicType(registrar)),
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(Name), NameRW.GetAlgebraicType(registrar)),
                        new(nameof(Scope), ScopeRW.GetAlgebraicType(registrar)),
                        new(nameof(X), XRW.GetAlgebraicType(registrar)),
                        new(nameof(Y), YRW.GetAlgebraicType(registrar)),
                        new(nameof(Z), ZRW.GetAlgebraicType(registrar)),
                        new(nameof(Radius), RadiusRW.GetAlgebraicType(registrar)),
                        new(nameof(TakeFrom), TakeFromRW.GetAlgebraicType(registrar)),
                        new(nameof(Cost), CostRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<PlaceClaim>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class PostContractOffers : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<PostContractOffers>
        {
            [DataMember(Name = "board_id")]
            public string BoardId;
            [DataMember(Name = "candidates")]
            public List<ContractTerms> Candidates;
            [DataMember(Name = "board_size")]
            public uint BoardSize;
            [DataMember(Name = "lifetime_seconds")]
            public long LifetimeSeconds;

            public PostContractOffers(
                string BoardId,
                List<ContractTerms> Candidates,
                uint BoardSize,
                long LifetimeSeconds
            )
            {
                this.BoardId = BoardId;
                this.Candidates = Candidates;
                this.BoardSize = BoardSize;
                this.LifetimeSeconds = LifetimeSeconds;
            }

            public PostContractOffers()
            {
                this.BoardId = "";
                this.Candidates = new List<ContractTerms>();
            }

            string IReducerArgs.ReducerName => "post_contract_offers";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"PostContractOffers {{ BoardId = {SpacetimeDB.BSATN.StringUtil.GenericToString(BoardId)}, Candidates = {SpacetimeDB.BSATN.StringUtil.GenericToString(Candidates)}, BoardSize = {SpacetimeDB.BSATN.StringUtil.GenericToString(BoardSize)}, LifetimeSeconds = {SpacetimeDB.BSATN.StringUtil.GenericToString(LifetimeSeconds)} }}";

            public override int GetHashCode()
            {
                int hashCode = (BoardId == null ? 0 : BoardId.GetHashCode());
                if (Candidates != null)
                {
                    var candidatesHash = new System.HashCode();
                    foreach (var item in Candidates)
                    {
                        candidatesHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode ^= candidatesHash.ToHashCode();
                }
                hashCode ^= BoardSize.GetHashCode();
                hashCode ^= LifetimeSeconds.GetHashCode();
                return hashCode;
            }

            public bool Equals(PostContractOffers that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var BoardIdEquals = BoardId == null ? that.BoardId == null : BoardId.Equals(that.BoardId);
                var CandidatesEquals = true;
                if (Candidates == null || that.Candidates == null)
                {
                    CandidatesEquals = Candidates == that.Candidates;
                }
                else if (Candidates.Count != that.Candidates.Count)
                {
                    CandidatesEquals = false;
                }
                else
                {
                    for (int i = 0; i < Candidates.Count; i++)
                    {
                        var mine = Candidates[i];
                        var theirs = that.Candidates[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            CandidatesEquals = false;
                            break;
                        }
                    }
                }
                var BoardSizeEquals = BoardSize.Equals(that.BoardSize);
                var LifetimeSecondsEquals = LifetimeSeconds.Equals(that.LifetimeSeconds);
                return BoardIdEquals && CandidatesEquals && BoardSizeEquals && LifetimeSecondsEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as PostContractOffers;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(PostContractOffers this_, PostContractOffers that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(PostContractOffers this_, PostContractOffers that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<PostContractOffers>
            {
                internal static readonly SpacetimeDB.BSATN.String BoardIdRW = new();
                internal static readonly SpacetimeDB.BSATN.List<ContractTerms, ContractTerms.BSATN> CandidatesRW = new();
                internal static readonly SpacetimeDB.BSATN.U32 BoardSizeRW = new();
                internal static readonly SpacetimeDB.BSATN.I64 LifetimeSecondsRW = new();

                public PostContractOffers Read(System.IO.BinaryReader reader) => new PostContractOffers
                {
                    BoardId = BoardIdRW.Read(reader),
                    Candidates = CandidatesRW.Read(reader),
                    BoardSize = BoardSizeRW.Read(reader),
                    LifetimeSeconds = LifetimeSecondsRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, PostContractOffers value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<PostContractOffers>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(BoardId), BoardIdRW.GetAlgebraicType(registrar)),
                        new(nameof(Candidates), CandidatesRW.GetAlgebraicType(registrar)),
                        new(nameof(BoardSize), BoardSizeRW.GetAlgebraicType(registrar)),
                        new(nameof(LifetimeSeconds), LifetimeSecondsRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<PostContractOffers>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class RegisterWorker : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<RegisterWorker>
        {
            [DataMember(Name = "secret")]
            public string Secret;
            [DataMember(Name = "label")]
            public string Label;

            public RegisterWorker(
                string Secret,
                string Label
            )
            {
                this.Secret = Secret;
                this.Label = Label;
            }

            public RegisterWorker()
            {
                this.Secret = "";
                this.Label = "";
            }

            string IReducerArgs.ReducerName => "register_worker";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"RegisterWorker {{ Secret = {SpacetimeDB.BSATN.StringUtil.GenericToString(Secret)}, Label = {SpacetimeDB.BSATN.StringUtil.GenericToString(Label)} }}";

            public override int GetHashCode()
            {
                int hashCode = (Secret == null ? 0 : Secret.GetHashCode());
                hashCode ^= (Label == null ? 0 : Label.GetHashCode());
                return hashCode;
            }

            public bool Equals(RegisterWorker that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var SecretEquals = Secret == null ? that.Secret == null : Secret.Equals(that.Secret);
                var LabelEquals = Label == null ? that.Label == null : Label.Equals(that.Label);
                return SecretEquals && LabelEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as RegisterWorker;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(RegisterWorker this_, RegisterWorker that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(RegisterWorker this_, RegisterWorker that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<RegisterWorker>
            {
                internal static readonly SpacetimeDB.BSATN.String SecretRW = new();
                internal static readonly SpacetimeDB.BSATN.String LabelRW = new();

                public RegisterWorker Read(System.IO.BinaryReader reader) => new RegisterWorker
                {
                    Secret = SecretRW.Read(reader),
                    Label = LabelRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, RegisterWorker value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<RegisterWorker>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(Secret), SecretRW.GetAlgebraicType(registrar)),
                        new(nameof(Label), LabelRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<RegisterWorker>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class RemoveClaim : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<RemoveClaim>
        {
            [DataMember(Name = "id")]
            public ulong Id;
            [DataMember(Name = "owner_key")]
            public string OwnerKey;
            [DataMember(Name = "return_to")]
            public ulong ReturnTo;
            [DataMember(Name = "refund")]
            public ItemAmount Refund;

            public RemoveClaim(
                ulong Id,
                string OwnerKey,
                ulong ReturnTo,
                ItemAmount Refund
            )
            {
                this.Id = Id;
                this.OwnerKey = OwnerKey;
                this.ReturnTo = ReturnTo;
                this.Refund = Refund;
            }

            public RemoveClaim()
            {
                this.OwnerKey = "";
                this.Refund = new ItemAmount();
            }

            string IReducerArgs.ReducerName => "remove_claim";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"RemoveClaim {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, ReturnTo = {SpacetimeDB.BSATN.StringUtil.GenericToString(ReturnTo)}, Refund = {SpacetimeDB.BSATN.StringUtil.GenericToString(Refund)} }}";

            public override int GetHashCode()
            {
                int hashCode = Id.GetHashCode();
                hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                hashCode ^= ReturnTo.GetHashCode();
                hashCode ^= (Refund == null ? 0 : Refund.GetHashCode());
                return hashCode;
            }

            public bool Equals(RemoveClaim that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var IdEquals = Id.Equals(that.Id);
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                var ReturnToEquals = ReturnTo.Equals(that.ReturnTo);
                var RefundEquals = Refund == null ? that.Refund == null : Refund.Equals(that.Refund);
                return IdEquals && OwnerKeyEquals && ReturnToEquals && RefundEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as RemoveClaim;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(RemoveClaim this_, RemoveClaim that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(RemoveClaim this_, RemoveClaim that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<RemoveClaim>
            {
                internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 ReturnToRW = new();
                internal static readonly ItemAmount.BSATN RefundRW = new();

                public RemoveClaim Read(System.IO.BinaryReader reader) => new RemoveClaim
                {
                    Id = IdRW.Read(reader),
                    OwnerKey = OwnerKeyRW.Read(reader),
                    ReturnTo = ReturnToRW.Read(reader),
                    Refund = RefundRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, RemoveClaim value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<RemoveClaim>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(ReturnTo), ReturnToRW.GetAlgebraicType(registrar)),
                        new(nameof(Refund), RefundRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<RemoveClaim>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class RemoveItems : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<RemoveItems>
        {
            [DataMember(Name = "container_id")]
            public ulong ContainerId;
            [DataMember(Name = "items")]
            public ItemAmount Items;

            public RemoveItems(
                ulong ContainerId,
                ItemAmount Items
            )
            {
                this.ContainerId = ContainerId;
                this.Items = Items;
            }

            public RemoveItems()
            {
                this.Items = new ItemAmount();
            }

            string IReducerArgs.ReducerName => "remove_items";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"RemoveItems {{ ContainerId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ContainerId)}, Items = {SpacetimeDB.BSATN.StringUtil.GenericToString(Items)} }}";

            public override int GetHashCode()
            {
                int hashCode = ContainerId.GetHashCode();
                hashCode ^= (Items == null ? 0 : Items.GetHashCode());
                return hashCode;
            }

            public bool Equals(RemoveItems that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var ContainerIdEquals = ContainerId.Equals(that.ContainerId);
                var ItemsEquals = Items == null ? that.Items == null : Items.Equals(that.Items);
                return ContainerIdEquals && ItemsEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as RemoveItems;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(RemoveItems this_, RemoveItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(RemoveItems this_, RemoveItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<RemoveItems>
            {
                internal static readonly SpacetimeDB.BSATN.U64 ContainerIdRW = new();
                internal static readonly ItemAmount.BSATN ItemsRW = new();

                public RemoveItems Read(System.IO.BinaryReader reader) => new RemoveItems
                {
                    ContainerId = ContainerIdRW.Read(reader),
                    Items = ItemsRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, RemoveItems value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<RemoveItems>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(ContainerId), ContainerIdRW.GetAlgebraicType(registrar)),
                        new(nameof(Items), ItemsRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<RemoveItems>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class SellItems : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<SellItems>
        {
            [DataMember(Name = "from_container")]
            public ulong FromContainer;
            [DataMember(Name = "seller_key")]
            public string SellerKey;
            [DataMember(Name = "items")]
            public ItemAmount Items;
            [DataMember(Name = "unit_price")]
            public long UnitPrice;

            public SellItems(
                ulong FromContainer,
                string SellerKey,
                ItemAmount Items,
                long UnitPrice
            )
            {
                this.FromContainer = FromContainer;
                this.SellerKey = SellerKey;
                this.Items = Items;
                this.UnitPrice = UnitPrice;
            }

            public SellItems()
            {
                this.SellerKey = "";
                this.Items = new ItemAmount();
            }

            string IReducerArgs.ReducerName => "sell_items";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"SellItems {{ FromContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(FromContainer)}, SellerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(SellerKey)}, Items = {SpacetimeDB.BSATN.StringUtil.GenericToString(Items)}, UnitPrice = {SpacetimeDB.BSATN.StringUtil.GenericToString(UnitPrice)} }}";

            public override int GetHashCode()
            {
                int hashCode = FromContainer.GetHashCode();
                hashCode ^= (SellerKey == null ? 0 : SellerKey.GetHashCode());
                hashCode ^= (Items == null ? 0 : Items.GetHashCode());
                hashCode ^= UnitPrice.GetHashCode();
                return hashCode;
            }

            public bool Equals(SellItems that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var FromContainerEquals = FromContainer.Equals(that.FromContainer);
                var SellerKeyEquals = SellerKey == null ? that.SellerKey == null : SellerKey.Equals(that.SellerKey);
                var ItemsEquals = Items == null ? that.Items == null : Items.Equals(that.Items);
                var UnitPriceEquals = UnitPrice.Equals(that.UnitPrice);
                return FromContainerEquals && SellerKeyEquals && ItemsEquals && UnitPriceEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as SellItems;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(SellItems this_, SellItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(SellItems this_, SellItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<SellItems>
            {
                internal static readonly SpacetimeDB.BSATN.U64 FromContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.String SellerKeyRW = new();
                internal static readonly ItemAmount.BSATN ItemsRW = new();
                internal static readonly SpacetimeDB.BSATN.I64 UnitPriceRW = new();

                public SellItems Read(System.IO.BinaryReader reader) => new SellItems
                {
                    FromContainer = FromContainerRW.Read(reader),
                    SellerKey = SellerKeyRW.Read(reader),
                    Items = ItemsRW.Read(reader),
                    UnitPrice = UnitPriceRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, SellItems value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<SellItems>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(FromContainer), FromContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(SellerKey), SellerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(Items), ItemsRW.GetAlgebraicType(registrar)),
                        new(nameof(UnitPrice), UnitPriceRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<SellItems>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class SellLines : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<SellLines>
        {
            [DataMember(Name = "from_container")]
            public ulong FromContainer;
            [DataMember(Name = "seller_key")]
            public string SellerKey;
            [DataMember(Name = "lines")]
            public List<SaleLine> Lines;
            [DataMember(Name = "reason")]
            public string Reason;

            public SellLines(
                ulong FromContainer,
                string SellerKey,
                List<SaleLine> Lines,
                string Reason
            )
            {
                this.FromContainer = FromContainer;
                this.SellerKey = SellerKey;
                this.Lines = Lines;
                this.Reason = Reason;
            }

            public SellLines()
            {
                this.SellerKey = "";
                this.Lines = new List<SaleLine>();
                this.Reason = "";
            }

            string IReducerArgs.ReducerName => "sell_lines";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"SellLines {{ FromContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(FromContainer)}, SellerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(SellerKey)}, Lines = {SpacetimeDB.BSATN.StringUtil.GenericToString(Lines)}, Reason = {SpacetimeDB.BSATN.StringUtil.GenericToString(Reason)} }}";

            public override int GetHashCode()
            {
                int hashCode = FromContainer.GetHashCode();
                hashCode ^= (SellerKey == null ? 0 : SellerKey.GetHashCode());
                if (Lines != null)
                {
                    var linesHash = new System.HashCode();
                    foreach (var item in Lines)
                    {
                        linesHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode ^= linesHash.ToHashCode();
                }
                hashCode ^= (Reason == null ? 0 : Reason.GetHashCode());
                return hashCode;
            }

            public bool Equals(SellLines that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var FromContainerEquals = FromContainer.Equals(that.FromContainer);
                var SellerKeyEquals = SellerKey == null ? that.SellerKey == null : SellerKey.Equals(that.SellerKey);
                var LinesEquals = true;
                if (Lines == null || that.Lines == null)
                {
                    LinesEquals = Lines == that.Lines;
                }
                else if (Lines.Count != that.Lines.Count)
                {
                    LinesEquals = false;
                }
                else
                {
                    for (int i = 0; i < Lines.Count; i++)
                    {
                        var mine = Lines[i];
                        var theirs = that.Lines[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            LinesEquals = false;
                            break;
                        }
                    }
                }
                var ReasonEquals = Reason == null ? that.Reason == null : Reason.Equals(that.Reason);
                return FromContainerEquals && SellerKeyEquals && LinesEquals && ReasonEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as SellLines;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(SellLines this_, SellLines that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(SellLines this_, SellLines that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<SellLines>
            {
                internal static readonly SpacetimeDB.BSATN.U64 FromContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.String SellerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.List<SaleLine, SaleLine.BSATN> LinesRW = new();
                internal static readonly SpacetimeDB.BSATN.String ReasonRW = new();

                public SellLines Read(System.IO.BinaryReader reader) => new SellLines
                {
                    FromContainer = FromContainerRW.Read(reader),
                    SellerKey = SellerKeyRW.Read(reader),
                    Lines = LinesRW.Read(reader),
                    Reason = ReasonRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, SellLines value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<SellLines>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(FromContainer), FromContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(SellerKey), SellerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(Lines), LinesRW.GetAlgebraicType(registrar)),
                        new(nameof(Reason), ReasonRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<SellLines>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class SetWorkerSecret : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<SetWorkerSecret>
        {
            [DataMember(Name = "secret")]
            public string Secret;

            public SetWorkerSecret(
                string Secret
            )
            {
                this.Secret = Secret;
            }

            public SetWorkerSecret()
            {
                this.Secret = "";
            }

            string IReducerArgs.ReducerName => "set_worker_secret";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"SetWorkerSecret {{ Secret = {SpacetimeDB.BSATN.StringUtil.GenericToString(Secret)} }}";

            public override int GetHashCode()
            {
                int hashCode = (Secret == null ? 0 : Secret.GetHashCode());
                return hashCode;
            }

            public bool Equals(SetWorkerSecret that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var SecretEquals = Secret == null ? that.Secret == null : Secret.Equals(that.Secret);
                return SecretEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as SetWorkerSecret;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(SetWorkerSecret this_, SetWorkerSecret that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(SetWorkerSecret this_, SetWorkerSecret that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<SetWorkerSecret>
            {
                internal static readonly SpacetimeDB.BSATN.String SecretRW = new();

                public SetWorkerSecret Read(System.IO.BinaryReader reader) => new SetWorkerSecret
                {
                    Secret = SecretRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, SetWorkerSecret value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<SetWorkerSecret>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(Secret), SecretRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<SetWorkerSecret>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class StockContainer : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<StockContainer>
        {
            [DataMember(Name = "id")]
            public ulong Id;
            [DataMember(Name = "kind")]
            public ContainerKind Kind;
            [DataMember(Name = "owner_key")]
            public string OwnerKey;
            [DataMember(Name = "volume_capacity")]
            public ulong VolumeCapacity;
            [DataMember(Name = "data_capacity")]
            public ulong DataCapacity;
            [DataMember(Name = "items")]
            public List<ItemAmount> Items;

            public StockContainer(
                ulong Id,
                ContainerKind Kind,
                string OwnerKey,
                ulong VolumeCapacity,
                ulong DataCapacity,
                List<ItemAmount> Items
            )
            {
                this.Id = Id;
                this.Kind = Kind;
                this.OwnerKey = OwnerKey;
                this.VolumeCapacity = VolumeCapacity;
                this.DataCapacity = DataCapacity;
                this.Items = Items;
            }

            public StockContainer()
            {
                this.OwnerKey = "";
                this.Items = new List<ItemAmount>();
            }

            string IReducerArgs.ReducerName => "stock_container";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"StockContainer {{ Id = {SpacetimeDB.BSATN.StringUtil.GenericToString(Id)}, Kind = {SpacetimeDB.BSATN.StringUtil.GenericToString(Kind)}, OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)}, VolumeCapacity = {SpacetimeDB.BSATN.StringUtil.GenericToString(VolumeCapacity)}, DataCapacity = {SpacetimeDB.BSATN.StringUtil.GenericToString(DataCapacity)}, Items = {SpacetimeDB.BSATN.StringUtil.GenericToString(Items)} }}";

            public override int GetHashCode()
            {
                int hashCode = Id.GetHashCode();
                hashCode ^= Kind.GetHashCode();
                hashCode ^= (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                hashCode ^= VolumeCapacity.GetHashCode();
                hashCode ^= DataCapacity.GetHashCode();
                if (Items != null)
                {
                    var itemsHash = new System.HashCode();
                    foreach (var item in Items)
                    {
                        itemsHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode ^= itemsHash.ToHashCode();
                }
                return hashCode;
            }

            public bool Equals(StockContainer that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var IdEquals = Id.Equals(that.Id);
                var KindEquals = Kind.Equals(that.Kind);
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                var VolumeCapacityEquals = VolumeCapacity.Equals(that.VolumeCapacity);
                var DataCapacityEquals = DataCapacity.Equals(that.DataCapacity);
                var ItemsEquals = true;
                if (Items == null || that.Items == null)
                {
                    ItemsEquals = Items == that.Items;
                }
                else if (Items.Count != that.Items.Count)
                {
                    ItemsEquals = false;
                }
                else
                {
                    for (int i = 0; i < Items.Count; i++)
                    {
                        var mine = Items[i];
                        var theirs = that.Items[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            ItemsEquals = false;
                            break;
                        }
                    }
                }
                return IdEquals && KindEquals && OwnerKeyEquals && VolumeCapacityEquals && DataCapacityEquals && ItemsEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as StockContainer;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(StockContainer this_, StockContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(StockContainer this_, StockContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<StockContainer>
            {
                internal static readonly SpacetimeDB.BSATN.U64 IdRW = new();
                internal static readonly SpacetimeDB.BSATN.Enum<ContainerKind> KindRW = new();
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 VolumeCapacityRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 DataCapacityRW = new();
                internal static readonly SpacetimeDB.BSATN.List<ItemAmount, ItemAmount.BSATN> ItemsRW = new();

                public StockContainer Read(System.IO.BinaryReader reader) => new StockContainer
                {
                    Id = IdRW.Read(reader),
                    Kind = KindRW.Read(reader),
                    OwnerKey = OwnerKeyRW.Read(reader),
                    VolumeCapacity = VolumeCapacityRW.Read(reader),
                    DataCapacity = DataCapacityRW.Read(reader),
                    Items = ItemsRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, StockContainer value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<StockContainer>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(Id), IdRW.GetAlgebraicType(registrar)),
                        new(nameof(Kind), KindRW.GetAlgebraicType(registrar)),
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                        new(nameof(VolumeCapacity), VolumeCapacityRW.GetAlgebraicType(registrar)),
                        new(nameof(DataCapacity), DataCapacityRW.GetAlgebraicType(registrar)),
                        new(nameof(Items), ItemsRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<StockContainer>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class TransferItems : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<TransferItems>
        {
            [DataMember(Name = "from_container")]
            public ulong FromContainer;
            [DataMember(Name = "to_container")]
            public ulong ToContainer;
            [DataMember(Name = "items")]
            public List<ItemAmount> Items;

            public TransferItems(
                ulong FromContainer,
                ulong ToContainer,
                List<ItemAmount> Items
            )
            {
                this.FromContainer = FromContainer;
                this.ToContainer = ToContainer;
                this.Items = Items;
            }

            public TransferItems()
            {
                this.Items = new List<ItemAmount>();
            }

            string IReducerArgs.ReducerName => "transfer_items";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"TransferItems {{ FromContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(FromContainer)}, ToContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(ToContainer)}, Items = {SpacetimeDB.BSATN.StringUtil.GenericToString(Items)} }}";

            public override int GetHashCode()
            {
                int hashCode = FromContainer.GetHashCode();
                hashCode ^= ToContainer.GetHashCode();
                if (Items != null)
                {
                    var itemsHash = new System.HashCode();
                    foreach (var item in Items)
                    {
                        itemsHash.Add(item == null ? 0 : item.GetHashCode());
                    }
                    hashCode ^= itemsHash.ToHashCode();
                }
                return hashCode;
            }

            public bool Equals(TransferItems that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var FromContainerEquals = FromContainer.Equals(that.FromContainer);
                var ToContainerEquals = ToContainer.Equals(that.ToContainer);
                var ItemsEquals = true;
                if (Items == null || that.Items == null)
                {
                    ItemsEquals = Items == that.Items;
                }
                else if (Items.Count != that.Items.Count)
                {
                    ItemsEquals = false;
                }
                else
                {
                    for (int i = 0; i < Items.Count; i++)
                    {
                        var mine = Items[i];
                        var theirs = that.Items[i];
                        if (!(mine == null ? theirs == null : mine.Equals(theirs)))
                        {
                            ItemsEquals = false;
                            break;
                        }
                    }
                }
                return FromContainerEquals && ToContainerEquals && ItemsEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as TransferItems;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(TransferItems this_, TransferItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(TransferItems this_, TransferItems that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<TransferItems>
            {
                internal static readonly SpacetimeDB.BSATN.U64 FromContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 ToContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.List<ItemAmount, ItemAmount.BSATN> ItemsRW = new();

                public TransferItems Read(System.IO.BinaryReader reader) => new TransferItems
                {
                    FromContainer = FromContainerRW.Read(reader),
                    ToContainer = ToContainerRW.Read(reader),
                    Items = ItemsRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, TransferItems value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<TransferItems>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(FromContainer), FromContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(ToContainer), ToContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(Items), ItemsRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<TransferItems>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class UnequipGear : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<UnequipGear>
        {
            [DataMember(Name = "gear_container")]
            public ulong GearContainer;
            [DataMember(Name = "to_container")]
            public ulong ToContainer;
            [DataMember(Name = "item_id")]
            public string ItemId;
            [DataMember(Name = "enlarged_container")]
            public ulong EnlargedContainer;

            public UnequipGear(
                ulong GearContainer,
                ulong ToContainer,
                string ItemId,
                ulong EnlargedContainer
            )
            {
                this.GearContainer = GearContainer;
                this.ToContainer = ToContainer;
                this.ItemId = ItemId;
                this.EnlargedContainer = EnlargedContainer;
            }

            public UnequipGear()
            {
                this.ItemId = "";
            }

            string IReducerArgs.ReducerName => "unequip_gear";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"UnequipGear {{ GearContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(GearContainer)}, ToContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(ToContainer)}, ItemId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ItemId)}, EnlargedContainer = {SpacetimeDB.BSATN.StringUtil.GenericToString(EnlargedContainer)} }}";

            public override int GetHashCode()
            {
                int hashCode = GearContainer.GetHashCode();
                hashCode ^= ToContainer.GetHashCode();
                hashCode ^= (ItemId == null ? 0 : ItemId.GetHashCode());
                hashCode ^= EnlargedContainer.GetHashCode();
                return hashCode;
            }

            public bool Equals(UnequipGear that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var GearContainerEquals = GearContainer.Equals(that.GearContainer);
                var ToContainerEquals = ToContainer.Equals(that.ToContainer);
                var ItemIdEquals = ItemId == null ? that.ItemId == null : ItemId.Equals(that.ItemId);
                var EnlargedContainerEquals = EnlargedContainer.Equals(that.EnlargedContainer);
                return GearContainerEquals && ToContainerEquals && ItemIdEquals && EnlargedContainerEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as UnequipGear;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(UnequipGear this_, UnequipGear that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(UnequipGear this_, UnequipGear that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<UnequipGear>
            {
                internal static readonly SpacetimeDB.BSATN.U64 GearContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 ToContainerRW = new();
                internal static readonly SpacetimeDB.BSATN.String ItemIdRW = new();
                internal static readonly SpacetimeDB.BSATN.U64 EnlargedContainerRW = new();

                public UnequipGear Read(System.IO.BinaryReader reader) => new UnequipGear
                {
                    GearContainer = GearContainerRW.Read(reader),
                    ToContainer = ToContainerRW.Read(reader),
                    ItemId = ItemIdRW.Read(reader),
                    EnlargedContainer = EnlargedContainerRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, UnequipGear value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<UnequipGear>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(GearContainer), GearContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(ToContainer), ToContainerRW.GetAlgebraicType(registrar)),
                        new(nameof(ItemId), ItemIdRW.GetAlgebraicType(registrar)),
                        new(nameof(EnlargedContainer), EnlargedContainerRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<UnequipGear>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class UnwatchBoard : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<UnwatchBoard>
        {
            [DataMember(Name = "board_id")]
            public string BoardId;

            public UnwatchBoard(
                string BoardId
            )
            {
                this.BoardId = BoardId;
            }

            public UnwatchBoard()
            {
                this.BoardId = "";
            }

            string IReducerArgs.ReducerName => "unwatch_board";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"UnwatchBoard {{ BoardId = {SpacetimeDB.BSATN.StringUtil.GenericToString(BoardId)} }}";

            public override int GetHashCode()
            {
                int hashCode = (BoardId == null ? 0 : BoardId.GetHashCode());
                return hashCode;
            }

            public bool Equals(UnwatchBoard that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var BoardIdEquals = BoardId == null ? that.BoardId == null : BoardId.Equals(that.BoardId);
                return BoardIdEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as UnwatchBoard;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(UnwatchBoard this_, UnwatchBoard that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(UnwatchBoard this_, UnwatchBoard that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<UnwatchBoard>
            {
                internal static readonly SpacetimeDB.BSATN.String BoardIdRW = new();

                public UnwatchBoard Read(System.IO.BinaryReader reader) => new UnwatchBoard
                {
                    BoardId = BoardIdRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, UnwatchBoard value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<UnwatchBoard>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(BoardId), BoardIdRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<UnwatchBoard>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class UnwatchContainer : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<UnwatchContainer>
        {
            [DataMember(Name = "container_id")]
            public ulong ContainerId;

            public UnwatchContainer(
                ulong ContainerId
            )
            {
                this.ContainerId = ContainerId;
            }

            public UnwatchContainer()
            {
            }

            string IReducerArgs.ReducerName => "unwatch_container";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"UnwatchContainer {{ ContainerId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ContainerId)} }}";

            public override int GetHashCode()
            {
                return ContainerId.GetHashCode();
            }

            public bool Equals(UnwatchContainer that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var ContainerIdEquals = ContainerId.Equals(that.ContainerId);
                return ContainerIdEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as UnwatchContainer;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(UnwatchContainer this_, UnwatchContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(UnwatchContainer this_, UnwatchContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<UnwatchContainer>
            {
                internal static readonly SpacetimeDB.BSATN.U64 ContainerIdRW = new();

                public UnwatchContainer Read(System.IO.BinaryReader reader) => new UnwatchContainer
                {
                    ContainerId = ContainerIdRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, UnwatchContainer value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<UnwatchContainer>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(ContainerId), ContainerIdRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<UnwatchContainer>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class UnwatchContracts : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<UnwatchContracts>
        {
            [DataMember(Name = "owner_key")]
            public string OwnerKey;

            public UnwatchContracts(
                string OwnerKey
            )
            {
                this.OwnerKey = OwnerKey;
            }

            public UnwatchContracts()
            {
                this.OwnerKey = "";
            }

            string IReducerArgs.ReducerName => "unwatch_contracts";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"UnwatchContracts {{ OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)} }}";

            public override int GetHashCode()
            {
                int hashCode = (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                return hashCode;
            }

            public bool Equals(UnwatchContracts that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                return OwnerKeyEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as UnwatchContracts;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(UnwatchContracts this_, UnwatchContracts that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(UnwatchContracts this_, UnwatchContracts that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<UnwatchContracts>
            {
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();

                public UnwatchContracts Read(System.IO.BinaryReader reader) => new UnwatchContracts
                {
                    OwnerKey = OwnerKeyRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, UnwatchContracts value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<UnwatchContracts>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<UnwatchContracts>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class UnwatchPlayer : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<UnwatchPlayer>
        {
            [DataMember(Name = "owner_key")]
            public string OwnerKey;

            public UnwatchPlayer(
                string OwnerKey
            )
            {
                this.OwnerKey = OwnerKey;
            }

            public UnwatchPlayer()
            {
                this.OwnerKey = "";
            }

            string IReducerArgs.ReducerName => "unwatch_player";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"UnwatchPlayer {{ OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)} }}";

            public override int GetHashCode()
            {
                int hashCode = (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                return hashCode;
            }

            public bool Equals(UnwatchPlayer that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                return OwnerKeyEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as UnwatchPlayer;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(UnwatchPlayer this_, UnwatchPlayer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(UnwatchPlayer this_, UnwatchPlayer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<UnwatchPlayer>
            {
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();

                public UnwatchPlayer Read(System.IO.BinaryReader reader) => new UnwatchPlayer
                {
                    OwnerKey = OwnerKeyRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, UnwatchPlayer value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<UnwatchPlayer>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<UnwatchPlayer>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class WatchBoard : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<WatchBoard>
        {
            [DataMember(Name = "board_id")]
            public string BoardId;

            public WatchBoard(
                string BoardId
            )
            {
                this.BoardId = BoardId;
            }

            public WatchBoard()
            {
                this.BoardId = "";
            }

            string IReducerArgs.ReducerName => "watch_board";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"WatchBoard {{ BoardId = {SpacetimeDB.BSATN.StringUtil.GenericToString(BoardId)} }}";

            public override int GetHashCode()
            {
                int hashCode = (BoardId == null ? 0 : BoardId.GetHashCode());
                return hashCode;
            }

            public bool Equals(WatchBoard that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var BoardIdEquals = BoardId == null ? that.BoardId == null : BoardId.Equals(that.BoardId);
                return BoardIdEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as WatchBoard;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(WatchBoard this_, WatchBoard that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(WatchBoard this_, WatchBoard that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<WatchBoard>
            {
                internal static readonly SpacetimeDB.BSATN.String BoardIdRW = new();

                public WatchBoard Read(System.IO.BinaryReader reader) => new WatchBoard
                {
                    BoardId = BoardIdRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, WatchBoard value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<WatchBoard>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(BoardId), BoardIdRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<WatchBoard>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class WatchContainer : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<WatchContainer>
        {
            [DataMember(Name = "container_id")]
            public ulong ContainerId;

            public WatchContainer(
                ulong ContainerId
            )
            {
                this.ContainerId = ContainerId;
            }

            public WatchContainer()
            {
            }

            string IReducerArgs.ReducerName => "watch_container";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"WatchContainer {{ ContainerId = {SpacetimeDB.BSATN.StringUtil.GenericToString(ContainerId)} }}";

            public override int GetHashCode()
            {
                return ContainerId.GetHashCode();
            }

            public bool Equals(WatchContainer that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var ContainerIdEquals = ContainerId.Equals(that.ContainerId);
                return ContainerIdEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as WatchContainer;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(WatchContainer this_, WatchContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(WatchContainer this_, WatchContainer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<WatchContainer>
            {
                internal static readonly SpacetimeDB.BSATN.U64 ContainerIdRW = new();

                public WatchContainer Read(System.IO.BinaryReader reader) => new WatchContainer
                {
                    ContainerId = ContainerIdRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, WatchContainer value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<WatchContainer>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(ContainerId), ContainerIdRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<WatchContainer>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class WatchContracts : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<WatchContracts>
        {
            [DataMember(Name = "owner_key")]
            public string OwnerKey;

            public WatchContracts(
                string OwnerKey
            )
            {
                this.OwnerKey = OwnerKey;
            }

            public WatchContracts()
            {
                this.OwnerKey = "";
            }

            string IReducerArgs.ReducerName => "watch_contracts";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"WatchContracts {{ OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)} }}";

            public override int GetHashCode()
            {
                int hashCode = (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                return hashCode;
            }

            public bool Equals(WatchContracts that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                return OwnerKeyEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as WatchContracts;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(WatchContracts this_, WatchContracts that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(WatchContracts this_, WatchContracts that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<WatchContracts>
            {
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();

                public WatchContracts Read(System.IO.BinaryReader reader) => new WatchContracts
                {
                    OwnerKey = OwnerKeyRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, WatchContracts value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<WatchContracts>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<WatchContracts>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }

        [SpacetimeDB.Type]
        [DataContract]
        public sealed partial class WatchPlayer : Reducer, IReducerArgs, SpacetimeDB.BSATN.IStructuralReadWrite, IEquatable<WatchPlayer>
        {
            [DataMember(Name = "owner_key")]
            public string OwnerKey;

            public WatchPlayer(
                string OwnerKey
            )
            {
                this.OwnerKey = OwnerKey;
            }

            public WatchPlayer()
            {
                this.OwnerKey = "";
            }

            string IReducerArgs.ReducerName => "watch_player";

            object SpacetimeDB.BSATN.IStructuralReadWrite.GetSerializer() => new BSATN();
            public override string ToString() =>
                $"WatchPlayer {{ OwnerKey = {SpacetimeDB.BSATN.StringUtil.GenericToString(OwnerKey)} }}";

            public override int GetHashCode()
            {
                int hashCode = (OwnerKey == null ? 0 : OwnerKey.GetHashCode());
                return hashCode;
            }

            public bool Equals(WatchPlayer that)
            {
                if (((object)that) == null)
                {
                    return false;
                }
                var OwnerKeyEquals = OwnerKey == null ? that.OwnerKey == null : OwnerKey.Equals(that.OwnerKey);
                return OwnerKeyEquals;
            }

            public override bool Equals(object that)
            {
                if (that == null)
                {
                    return false;
                }
                var that_ = that as WatchPlayer;
                if (((object)that_) == null)
                {
                    return false;
                }
                return this.Equals(that_);
            }

            public static bool operator ==(WatchPlayer this_, WatchPlayer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return object.Equals(this_, that);
                }
                return this_.Equals(that);
            }

            public static bool operator !=(WatchPlayer this_, WatchPlayer that)
            {
                if (((object)this_) == null || ((object)that) == null)
                {
                    return !object.Equals(this_, that);
                }
                return !this_.Equals(that);
            }

            public readonly struct BSATN : IReadWrite<WatchPlayer>
            {
                internal static readonly SpacetimeDB.BSATN.String OwnerKeyRW = new();

                public WatchPlayer Read(System.IO.BinaryReader reader) => new WatchPlayer
                {
                    OwnerKey = OwnerKeyRW.Read(reader),
                };

                public void Write(System.IO.BinaryWriter writer, WatchPlayer value)
                {
                    value.WriteFields(writer);
                }

                public AlgebraicType.Ref GetAlgebraicType(ITypeRegistrar registrar) => registrar.RegisterType<WatchPlayer>(_ => new AlgebraicType.Product(new AggregateElement[]
                    {
                        new(nameof(OwnerKey), OwnerKeyRW.GetAlgebraicType(registrar)),
                    }));

                AlgebraicType IReadWrite<WatchPlayer>.GetAlgebraicType(ITypeRegistrar registrar) => GetAlgebraicType(registrar);
            }
        }
    }
}
