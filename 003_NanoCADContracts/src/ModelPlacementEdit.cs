namespace NanoCAD.Contracts;

/// <summary>
/// Edit that sets the placement of the targeted <c>placement</c> records,
/// carrying the expected last item id and, optionally, the placement
/// expected before the change.
/// </summary>
public sealed record ModelPlacementEdit : EditSpec
{
    public string Mode { get; init; }
    public string[] Targets { get; init; }
    public string ExpectedLastItemId { get; init; }
    public ModelPlacement Placement { get; init; }
    /// <summary>
    /// Null when the caller supplies no prior placement, which is the constructor's default.
    /// </summary>
    public ModelPlacement? ExpectedPlacement { get; init; }

    public ModelPlacementEdit(
        string Mode,
        string[] Targets,
        string ExpectedLastItemId,
        ModelPlacement Placement,
        ModelPlacement? ExpectedPlacement = null
    ) : base(Mode, Targets)
    {
        this.Mode = Mode;
        this.Targets = Targets;
        this.ExpectedLastItemId = ExpectedLastItemId;
        this.Placement = Placement;
        this.ExpectedPlacement = ExpectedPlacement;
    }

    /// <summary>
    /// A record declared with an explicit constructor gets no generated Deconstruct, so positional
    /// deconstruction depends on this method; keep its parameter order matching the constructor.
    /// </summary>
    public void Deconstruct(
        out string Mode,
        out string[] Targets,
        out string ExpectedLastItemId,
        out ModelPlacement Placement,
        out ModelPlacement? ExpectedPlacement
    )
    {
        Mode = this.Mode;
        Targets = this.Targets;
        ExpectedLastItemId = this.ExpectedLastItemId;
        Placement = this.Placement;
        ExpectedPlacement = this.ExpectedPlacement;
    }
}
