/*
 * Names the fixed choice sets used across the UI: bar fill and readout, drag amount, mode and
 * state, drop verdict, flash, hold mode and state, holo warp, item category, enter and exit
 * motion, reticle hit, section alignment, tab side and toast kind. Each member has an explicit int
 * value counting up from 0, so an unset field (value 0) holds the first member listed.
 */
namespace Tellatia.UI
{
    public enum BarFill
    {
        Accent = 0,
        Danger = 1,
        Success = 2,
        Info = 3,
    }

    /// <summary>
    /// None is 2, not 0, so an unset BarReadout means Fraction rather than no readout.
    /// </summary>
    public enum BarReadout
    {
        Fraction = 0,
        Percent = 1,
        None = 2,
    }

    /// <summary>
    /// Renumbering or reordering members changes which member a stored integer or an unset field
    /// maps to.
    /// </summary>
    public enum DragAmount
    {
        All = 0,
        Half = 1,
        One = 2,
    }

    public enum DragMode
    {
        Pointer = 0,
        PickUp = 1,
        QuickTransfer = 2,
    }

    public enum DragState
    {
        Idle = 0,
        Pending = 1,
        Dragging = 2,
        Carrying = 3,
    }

    public enum DropVerdict
    {
        None = 0,
        Accept = 1,
        Partial = 2,
        Reject = 3,
    }

    public enum FlashKind
    {
        Accent = 0,
        Danger = 1,
    }

    public enum HoldMode
    {
        None = 0,
        Short = 1,
        Long = 2,
    }

    public enum HoldState
    {
        Idle = 0,
        Holding = 1,
        Draining = 2,
        Complete = 3,
    }

    public enum HoloWarp
    {
        None = 0,
        Spooling = 1,
        Transit = 2,
        Warp = 3,
    }

    public enum ItemCategory
    {
        None = 0,
        Resource = 1,
        Component = 2,
        Consumable = 3,
        Equipment = 4,
        Tool = 5,
    }

    public enum MotionEnter
    {
        Fade = 0,
        Up = 1,
        UpSmall = 2,
        Scale = 3,
        FromRight = 4,
        Next = 5,
        Previous = 6,
    }

    /// <summary>
    /// Unlike MotionEnter, the zero value here is Down, not Fade.
    /// </summary>
    public enum MotionExit
    {
        Down = 0,
        Fade = 1,
        ToRight = 2,
        Next = 3,
        Previous = 4,
    }

    public enum ReticleHit
    {
        None = 0,
        Hit = 1,
        Kill = 2,
    }

    public enum SectionAlign
    {
        Center = 0,
        Left = 1,
    }

    public enum SideTabsSide
    {
        Left = 0,
        Right = 1,
    }

    public enum ToastKind
    {
        Info = 0,
        Success = 1,
        Danger = 2,
    }
}
