namespace PELRELOR.Model.ToolWindowStatus
{
    /// <summary>
    /// The member order sets the underlying integer values.
    /// </summary>
    public enum ToolItemState
    {
        Docked,
        Document,
        AutoHide,

        /// <summary>
        /// Names the view models use for a tool window shown docked and for one collapsed to the
        /// side (auto-hidden); they keep the values above.
        /// </summary>
        Idle = Docked,
        Hidden = AutoHide
    }

    public enum ToolItemDockSide
    {
        Left,
        Top,
        Right,
        Bottom,

        /// <summary>
        /// Upper part of a side, as the view models name their default places; same side as above.
        /// </summary>
        LeftTop = Left,
        RightTop = Right
    }
}
