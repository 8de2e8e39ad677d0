/*
 * Carries one request's arguments as an immutable record: the bridge, document and expected
 * revision it targets, the paging state, and filters for types, layers, handles and many optional
 * detail queries. The positional parameters come from the constructor, and the init-only
 * properties below are set with an object initializer. FilterKey turns the operation name and the
 * filter fields into a JSON string.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace NanoCAD.Contracts {
  /// <summary>
  /// The first eight parameters have no defaults, so every caller must pass them. The rest fall
  /// back to defaults such as MaxDepth 4, GeometryPageSize 100, ReadSpace "model" and MaxNodes
  /// int.MaxValue.
  /// </summary>
  public sealed record Arguments( string BridgeId, string DocumentId, string ExpectedRevision, int PageSize, string Cursor, string[] Types, string[] Layers, string[] Handles, string?
    Section=null, string?
    BlockHandle=null, int MaxDepth=4, int MaxNodes=int.MaxValue, string?
    ModelObjectId=null, bool IncludeView=false, string[]?
    SketchGeometryIds=null, bool IncludeVariables=false, SketchPlaneSpec?
    Workplane=null, string?
    GeometryViewHandle=null, bool IncludeNativeModelFaces=false, string ReadSpace="model",
    bool IncludeNativeModelEdges=false, int GeometryStartIndex=0, int GeometryPageSize=100, bool IncludeDocumentProfiles=false, string?
    DocumentProfileCursor=null, string[]?
    ModelProfileIds=null, string[]?
    ModelProfileRegionIds=null, string[]?
    ModelExtrusionExtentIds=null, bool IncludeDocumentDatumPlanes=false, string?
    DocumentDatumCursor=null, string[]?
    ModelDatumPlaneIds=null, string[]?
    ModelDatumPlaneRevisionIds=null, string?
    DrawingViewSourceIdentityHandle=null, string[]?
    ModelProfileElementIds=null, bool IncludeDocumentSketches=false, string?
    DocumentSketchCursor=null, string[]?
    ModelSketchIds=null ) {
      /// <summary>
      /// These init-only members are not in the positional constructor. They can only be set in an
      /// initializer or a with expression, and a with expression copies them across.
      /// </summary>
      public ModelSupportRecoveryPreview? SupportRecoveryPreview { get; init; }
      public string[]? ModelFeatureDeletionIds { get; init; }
      public SheetPlacementRequest? SheetPlacement { get; init; }
      public bool IncludeGeometrySources { get; init; }
      public int? GeometrySourceMarker { get; init; }
      public MarkerDimensionPage? MarkerDimensions { get; init; }
      public string? DrawingViewSourceBody { get; init; }
      public string[]? SketchConstraintParameterIds { get; init; }
      public bool MeasureSmooth { get; init; }
      public SketchConstraintSpec[]? ProposedConstraints { get; init; }
      public SketchConstraintSpec[]? ProposedDrawingConstraints { get; init; }
      public SketchMobilityMotion[]? PreserveMotion { get; init; }
      public bool DocumentSketchScope { get; init; }
      public QueryBounds407? QueryBounds { get; init; }
      public bool SummaryOnly { get; init; }
      public QueryText407? QueryText { get; init; }
      public string? BodyName { get; init; }
      public ModelFaceQuery? FaceQuery { get; init; }
      public ModelEdgeQuery? EdgeQuery { get; init; }
      public string? HistoryFocus { get; init; }
      public bool IncludeDownstreamHistory { get; init; }
      public string? VariableFeatureId { get; init; }
      public string? ImpactVariableId { get; init; }
      public QueryBlock407? QueryBlock { get; init; }
      public string[]? DetailSections { get; init; }
      public bool EraseAssessment { get; init; }
      public string? StructureRecordHandle { get; init; }
      public string[]? OccurrencePath { get; init; }
      /// <summary>
      /// The key holds only the operation and these filter fields. Two requests that differ only in
      /// Cursor, PageSize, ids or revision therefore get the same key. Record equality compares
      /// arrays such as Types by reference, while this JSON compares their contents.
      /// </summary>
      public string FilterKey(string operation)=>JsonSerializer.Serialize( new { operation, this.Types, this.Layers, this.Section, this.ReadSpace, this.QueryBounds,
        this.QueryText, this.QueryBlock, this.BodyName, this.SummaryOnly }, Wire.Json ); }
}
