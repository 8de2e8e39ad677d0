/*
 * Moves the text label of a native aligned, rotated, radial or diametric dimension to a requested
 * XY point, after confirming the caller knew its current position. CheckResident picks the path: a
 * diametric dimension whose reactors belong to one association found through
 * CadDimensionAssociation385 goes through MoveAssociated, which compares association evidence
 * captured before and after the move. Otherwise the dimension must have no persistent reactors.
 * Apply sets DIMTMOVE to 2, writes the position, optionally regenerates, and throws if the
 * definition, measurement, style, text or rotation changed or the position was not kept.
 */
using Teigha.DatabaseServices;
using Teigha.Geometry;
using NanoCAD.Contracts;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace NanoCADBridge;

internal static class CadDimensionTextPositionEditor
{
    private static void CheckSource(Entity entity, bool ordinaryAssociation = false)
    {
        if (!CadDimensionTextEditor.Supported(entity.GetType()) || entity is not Dimension dimension || dimension.HasFields ||
            dimension.Normal != Vector3d.ZAxis || dimension.Elevation != 0 || !DimensionTextContent.IsPlain(dimension.DimensionText, 256))
            throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "Text placement needs a plain native aligned/rotated/radial/diametric dimension in WCS XY.", false);
        using var reactors = dimension.GetPersistentReactorIds();
        // Reactors are tolerated only when the caller has already identified the association that
        // owns them.
        if (!ordinaryAssociation && reactors.Count != 0) throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "Associative dimension ownership requires its adapter.", false);
        if (!double.IsFinite(dimension.TextPosition.X) || !double.IsFinite(dimension.TextPosition.Y) || dimension.TextPosition.Z != 0)
            throw new DomainException("INVALID_GEOMETRY", "Dimension text position is unavailable.", false);
    }

    internal static ObjectId CheckResident(Dimension dimension, Database db, Transaction tr, System.Action cancel)
    {
        using var reactors = dimension.GetPersistentReactorIds();
        // The association lookup runs only for diametric dimensions with reactors or an extension
        // dictionary; every other case falls to the strict check, which rejects any reactor.
        if (dimension is DiametricDimension && (reactors.Count != 0 || !dimension.ExtensionDictionary.IsNull))
        {
            var association = CadDimensionAssociation385.FindId(dimension, db, tr, cancel);
            if (!association.IsNull)
            {
                CheckSource(dimension, true);
                // Apart from the association itself, no other reactor may be attached.
                if (reactors.Cast<ObjectId>().Any(id => id != association)) throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "The diameter has another persistent dependency.", false);
                Retained(dimension, association, tr, cancel);
                return association;
            }
        }
        CheckSource(dimension);
        return ObjectId.Null;
    }

    internal static void PreviewPositions(Dimension dimension, IEnumerable<SetDimensionTextPositionSpec> edits)
    {
        // Each edit's Expected point must match the position left by the previous edit, starting
        // from the stored one: moving from (0,0) to (5,0) and then to (5,5) requires the second
        // edit to expect (5,0). The dimension itself is not changed.
        var current = dimension.TextPosition;
        foreach (var edit in edits)
        {
            Expected(current, edit);
            current = new Point3d(edit.Position.X, edit.Position.Y, 0);
        }
    }

    private static void Expected(Point3d current, SetDimensionTextPositionSpec edit)
    {
        // The expected point is compared in the XY plane with Z taken as 0, within a distance of
        // 1e-6.
        if (current.DistanceTo(new Point3d(edit.Expected.X, edit.Expected.Y, 0)) > 1e-6) throw new DomainException("PRECONDITION_FAILED", "Read the dimension's current text_position before moving its label.", false);
    }

    private static string Retained(Dimension dimension, ObjectId association, Transaction tr, System.Action cancel)
    {
        // Retained passes only if DIMTMOVE is already 2, the association snapshot is active, every
        // captured point uses the quadrant snap within 1e-7 of its definition point, and the
        // circle diameter and connection checks succeed. Its returned JSON serves as before/after
        // evidence.
        if (dimension.Dimtmove != 2) throw new DomainException("UNSUPPORTED_DIMENSION_CONTENT", "Moving the label of an associated diameter requires an existing effective DIMTMOVE of 2.", false);
        var snapshot = CadDimensionAssociation385.Capture(dimension, dimension.Database, tr, cancel, default(ObjectId));
        CadDimensionAssociation385.Need(snapshot.Association == association && snapshot.Active && snapshot.Points.All(p => p.Snap == ObjectSnapModes.ModeQuad && CadDimensionAssociation385.DefinitionPoint(dimension, p.Role).DistanceTo(p.Evaluated) <= 1e-7), "The diameter must retain its actual local Circle quadrants at its measured endpoints.", "UNSUPPORTED_DIMENSION_ASSOCIATION");
        CadDimensionAssociation385.CheckCircleDiameter(dimension, snapshot, tr);
        var connections = CadDimensionAssociation385.Connections(dimension, association, snapshot.Points, tr, cancel);
        CadDimensionAssociation385.VerifyConnections(connections, "retained_diameter_label");
        // automatic_text_position is dropped so the evidence does not depend on that display
        // value.
        var display = Wire.Element(CadDimensionEditing341.ReadDisplay(dimension)).EnumerateObject().Where(p => p.Name != "automatic_text_position").ToDictionary(p => p.Name, p => p.Value);
        return Wire.Element(new { snapshot.Token, snapshot.Containers, connections, format = CadDimensionFormatEditor.Read(dimension), display }).GetRawText();
    }

    internal static void MoveAssociated(Dimension dimension, SetDimensionTextPositionSpec edit, ObjectId association, Transaction tr, System.Action cancel)
    {
        // Evidence is compared as an exact string, so any change in token, containers,
        // connections, format or remaining display values fails the move.
        var evidence = Retained(dimension, association, tr, cancel);
        Apply(dimension, edit, cancel, true, true);
        if (Retained(dimension, association, tr, cancel) != evidence) throw new DomainException("NATIVE_DIMENSION_ASSOCIATION_MISMATCH", "Moving the diameter label changed its retained source, snap, dimension metadata or format.", false);
    }

    internal static void Apply(Entity entity, SetDimensionTextPositionSpec edit, System.Action cancel, bool regenerate, bool ordinaryAssociation = false)
    {
        cancel();
        CheckSource(entity, ordinaryAssociation);
        var dimension = (Dimension)entity;
        Expected(dimension.TextPosition, edit);
        var definition = Wire.Element(DimensionGeometryReader.Definition(dimension));
        var measurement = dimension.Measurement;
        var style = dimension.DimensionStyle;
        var text = dimension.DimensionText;
        var rotation = dimension.TextRotation;
        if (dimension.Dimtmove != 2) dimension.Dimtmove = 2;
        // The requested point is flattened to Z 0, matching what CheckSource requires of the
        // stored position.
        var desired = new Point3d(edit.Position.X, edit.Position.Y, 0);
        dimension.TextPosition = desired;
        if (regenerate) dimension.RecomputeDimensionBlock(true);
        cancel();
        // The measurement tolerance is the larger of 1e-7 and a relative 1e-9: for 250 it is
        // 2.5e-7, for 10 it falls back to 1e-7.
        if (dimension.TextPosition.DistanceTo(desired) > 1e-6 || dimension.UsingDefaultTextPosition || dimension.Dimtmove != 2 ||
            dimension.DimensionStyle != style || dimension.DimensionText != text || dimension.TextRotation != rotation ||
            !DimensionTextGeometry.SameDefinition(definition, Wire.Element(DimensionGeometryReader.Definition(dimension))) ||
            !double.IsFinite(dimension.Measurement) || System.Math.Abs(dimension.Measurement - measurement) > System.Math.Max(1e-7, System.Math.Abs(measurement) * 1e-9))
            throw new DomainException("NATIVE_DIMENSION_MISMATCH", "Text placement changed the measured definition or failed to retain the requested location.", false);
    }
}
