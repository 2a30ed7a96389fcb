namespace PELRELOR.Model.ToolWindowStatus
{
    /// <summary>
    /// The member order sets the underlying integer values.
    /// </summary>
    public enum ToolItemState
    {
        Docked,
        Document,
        AutoHide
    }

    public enum ToolItemDockSide
    {
        Left,
        Top,
        Right,
        Bottom
    }
}
