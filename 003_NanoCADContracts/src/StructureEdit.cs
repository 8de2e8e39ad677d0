using System.Text.Json.Nodes;
using NanoCAD.Contracts;

namespace NanoCAD.Contracts;

/// <summary>
/// A layer-creation / layer-edit structure edit. It mutates layers only, never entities. The
/// <see cref="Operation"/> names the kind of edit.
/// </summary>
public abstract record StructureEdit(string Operation)

{
/// <summary>
/// Returns the edit itself, so its canonical form is the whole record, compared by record value
/// equality over every field including Operation, unless a derived record overrides this.
/// </summary>
public virtual object? CanonicalValue()

    =>this;

}

/// <summary>
/// Create a layer with the given name and properties.
/// </summary>
public sealed record CreateLayerEdit(string Name, LayerChanges Properties) : StructureEdit("create_layer");

/// <summary>
/// Edit a layer's properties (only <paramref name="Properties"/>' set fields change).
/// </summary>
public sealed record SetLayerEdit(string Handle, LayerChanges Properties)
    : StructureEdit("set_layer_properties");

/// <summary>
/// Make a layer current. Addressed to the layer handle, never ordinal.
/// </summary>
public sealed record SetCurrentLayerEdit(string Handle, string? ExpectedCurrentHandle)

    : StructureEdit("set_current_layer");
