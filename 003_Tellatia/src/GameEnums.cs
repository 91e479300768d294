/*
 * Declares the fixed value sets the game passes between its parts: results and refusal reasons for
 * player actions, notices, categories, kinds and sort keys. Every member has its number written
 * out, so reordering members leaves their values unchanged. All of them are byte-backed except
 * DungeonStyle and FootprintShape, which keep the default int. Two of them, BuildPieceFeatures and
 * BuildPieceFunction, are bit flags and can be combined.
 */
using System;

namespace Tellatia
{
    public enum BiomeCalls : byte
    {
        None = 0,
        Birds = 1,
        Groans = 2,
    }

    public enum BiomeWeather : byte
    {
        None = 0,
        Snow = 1,
        Ash = 2,
        Sand = 3,
    }

    public enum BiomeWind : byte
    {
        None = 0,
        Soft = 1,
        Harsh = 2,
    }

    /// <summary>
    /// Ok is 0, so an unset BuildCheck reads as Ok, and any nonzero value names the one reason a
    /// placement fails.
    /// </summary>
    public enum BuildCheck : byte
    {
        Ok = 0,
        Occupied = 1,
        NoSupport = 2,
        Buried = 3,
        PiecesOnTop = 4,
    }

    public enum BuildPieceCategory : byte
    {
        Foundation = 0,
        Floor = 1,
        Wall = 2,
        Roof = 3,
        Utility = 4,
        Light = 5,
        Room = 6,
        Storage = 7,
    }

    public enum BuildPieceCollision : byte
    {
        Box = 0,
        Mesh = 1,
    }

    /// <summary>
    /// Each member is its own bit, so Switchable | Openable gives 3 and means both.
    /// </summary>
    [Flags]
    public enum BuildPieceFeatures : byte
    {
        None = 0,
        Switchable = 1,
        Openable = 2,
    }

    /// <summary>
    /// Each member is a distinct bit, with six bits used, so a piece can have several functions and
    /// still fit in a byte; for example, Fabricator | NeedsPower is 16 + 32 = 48.
    /// </summary>
    [Flags]
    public enum BuildPieceFunction : byte
    {
        None = 0,
        LandingPad = 1,
        CargoGrid = 2,
        RespawnPoint = 4,
        Generator = 8,
        Fabricator = 16,
        NeedsPower = 32,
    }

    /// <summary>
    /// None is 0, so an unset refusal means nothing was refused; the same holds for
    /// ContractRefusal, CraftRefusal, ItemRefusal and the notice enums.
    /// </summary>
    public enum BuildRefusal : byte
    {
        None = 0,
        NotPermitted = 1,
        NoClaim = 2,
        Unavailable = 3,
    }

    /// <summary>
    /// There is no None member: List is 0, so an unset command reads as List.
    /// </summary>
    public enum CampCommand : byte
    {
        List = 0,
        Repopulate = 1,
        Kill = 2,
        RepopulateSeconds = 3,
    }

    public enum ChatChannel : byte
    {
        Global = 0,
        Crew = 1,
        System = 2,
    }

    public enum ClaimNotice : byte
    {
        None = 0,
        Placed = 1,
        PickedUp = 2,
        Overlap = 3,
        WrongPlanet = 4,
        TooFar = 5,
        NoGround = 6,
        NoBeacon = 7,
        NotOwner = 8,
        PiecesInside = 9,
        NoRoom = 10,
        Unavailable = 11,
    }

    public enum ClaimRelation : byte
    {
        World = 0,
        Own = 1,
        Crew = 2,
        Stranger = 3,
    }

    /// <summary>
    /// Numbering starts at 1, so 0 is not a named action and an unset value matches no case.
    /// </summary>
    public enum ContractAction : byte
    {
        Accept = 1,
        Deliver = 2,
        Abandon = 3,
    }

    public enum ContractRefusal : byte
    {
        None = 0,
        Gone = 1,
        TooMany = 2,
        NotYours = 3,
        NothingOnPad = 4,
        PadChanged = 5,
        OutOfReach = 6,
        NoDataSpace = 7,
        NotDeliverable = 8,
        Unavailable = 9,
    }

    public enum CraftRefusal : byte
    {
        None = 0,
        NoBlueprint = 1,
        MissingInputs = 2,
        NoSpace = 3,
        NotAtFabricator = 4,
        UnknownBlueprint = 5,
        Unavailable = 6,
    }

    /// <summary>
    /// Each value equals the count it names, doubling from 1 to 8; there is no 0 member, so
    /// default(CrateSize) is not a named size.
    /// </summary>
    public enum CrateSize : byte
    {
        One = 1,
        Two = 2,
        Four = 4,
        Eight = 8,
    }

    /// <summary>
    /// Ok is 0, and any other value gives the reason a crew change did not happen.
    /// </summary>
    public enum CrewChange : byte
    {
        Ok = 0,
        Ended = 1,
        Full = 2,
        AlreadyMember = 3,
        NotMember = 4,
        NotLeader = 5,
        CannotKickSelf = 6,
    }

    public enum CrewNotice : byte
    {
        None = 0,
        InviteSent = 1,
        InviteNotDelivered = 2,
        CrewFull = 3,
        AlreadyInYourCrew = 4,
        InOtherCrew = 5,
        TooFar = 6,
        NoPlayer = 7,
        InviteExpired = 8,
        LeaveCrewFirst = 9,
        CrewGone = 10,
        Joined = 11,
        Left = 12,
        NotInCrew = 13,
        NotLeader = 14,
        Kicked = 15,
        RemovedFromCrew = 16,
        CrewEnded = 17,
        MemberJoined = 18,
        MemberLeft = 19,
        NowLeader = 20,
        Unavailable = 21,
    }

    /// <summary>
    /// TravelRules.InSystemSteps counts a Zone course as 2 in-system steps and a Planet course as
    /// 1; None and System count 0.
    /// </summary>
    public enum DestinationKind : byte
    {
        None = 0,
        System = 1,
        Planet = 2,
        Zone = 3,
    }

    public enum DirectoryFilter : byte
    {
        All = 0,
        Systems = 1,
        Planets = 2,
        LandingZones = 3,
    }

    public enum DirectoryKind : byte
    {
        System = 0,
        Planet = 1,
        LandingZone = 2,
    }

    /// <summary>
    /// Numbering starts at 1, so an unset value is not one of the four outcomes.
    /// </summary>
    public enum DispenseResult : byte
    {
        Dispensed = 1,
        Blocked = 2,
        Cooldown = 3,
        Unavailable = 4,
    }

    /// <summary>
    /// Int-backed, unlike most of the enums here.
    /// </summary>
    public enum DungeonStyle
    {
        Bunker = 0,
        Cave = 1,
    }

    public enum FabricatorPart : byte
    {
        Data = 0,
        Input = 1,
        Output = 2,
    }

    public enum FootprintShape
    {
        None = 0,
        Circle = 1,
        Rectangle = 2,
    }

    public enum GearSlot : byte
    {
        Backpack = 0,
        MiningLaser = 1,
        Weapon = 2,
    }

    public enum HudMarkerKind : byte
    {
        Waypoint = 0,
        Contract = 1,
        Outpost = 2,
    }

    public enum InventoryTargetKind : byte
    {
        Player = 0,
        Crate = 1,
        Pouch = 2,
        Container = 3,
        Fabricator = 4,
    }

    /// <summary>
    /// Numbering starts at 1, so 0 is not a named action.
    /// </summary>
    public enum ItemAction : byte
    {
        Transfer = 1,
        Give = 2,
        GiveContainer = 3,
        Move = 4,
        Drop = 5,
        PickUp = 6,
    }

    public enum ItemListKind : byte
    {
        Volume = 0,
        Data = 1,
    }

    public enum ItemRefusal : byte
    {
        None = 0,
        InvalidCount = 1,
        UnknownItem = 2,
        NotInSource = 3,
        TooBig = 4,
        NoDataStorage = 5,
        NoSpace = 6,
        NoDataSpace = 7,
        SameContainer = 8,
        NoContainer = 9,
        OutOfReach = 10,
        Unavailable = 11,
        Locked = 12,
    }

    public enum ItemSortKey : byte
    {
        Name = 0,
        Count = 1,
        Size = 2,
    }
}
