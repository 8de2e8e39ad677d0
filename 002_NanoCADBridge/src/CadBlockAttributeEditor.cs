/*
 * Replaces the literal text of one attribute on a top-level block insertion, in two phases.
 * Resolve finds the insertion and attribute by handle and checks the attribute against the
 * requested content kind and both layers' write state. It then compares the current text, or text
 * already staged by an earlier edit in the batch, with the expected text and stages the new text.
 * Preview runs the same edit on a detached attribute, and Apply runs it on the stored attribute
 * opened for write, then confirms the insertion, its definition and its attribute list are
 * unchanged. Edit snapshots the attribute's properties before writing and rejects any difference
 * other than the text.
 */
using System.Text.Json;
using NanoCAD.Contracts;
#pragma warning disable CA1416
using Teigha.DatabaseServices;
using Teigha.Geometry;

namespace NanoCADBridge;

internal static class CadBlockAttributeEditor
{
    /// <summary>
    /// Any kind other than "mtext", including null, goes through the single-line checks in Plain.
    /// </summary>
    internal static void RequireLiteral(AttributeReference attribute, string kind, Action check)
    {
        if (kind != "mtext")
        {
            Plain(attribute, check);
            return;
        }
        NativeAttributeMText377.RequireLiteral(attribute, check);
    }

    /// <summary>
    /// Single-line text is returned as stored; multiline content is read through the multiline
    /// helper.
    /// </summary>
    internal static string Contents(AttributeReference attribute, Action check)
    {
        if (!attribute.IsMTextAttribute)
        {
            return attribute.TextString;
        }
        return NativeAttributeMText377.Contents(attribute, check);
    }

    internal static void ApplyValue(AttributeReference attribute, SetAttributeEdit edit, Database db, Transaction tr, Action check)
    {
        Edit(attribute, edit, db, tr, check);
    }

    /// <summary>
    /// Throws unless the attribute is a supported single-line literal; check is called first and
    /// passed on to the geometry check.
    /// </summary>
    private static void Plain(AttributeReference attribute, Action check)
    {
        check();
        // The exact type comparison rejects subclasses; excluding Fit, Align and Mid leaves left,
        // center and right horizontal modes.
        var complex = attribute.GetType() != typeof(AttributeReference) ||
            attribute.IsMTextAttribute ||
            attribute.IsConstant ||
            attribute.HasFields ||
            attribute.Annotative == AnnotativeStates.True ||
            attribute.HorizontalMode is TextHorizontalMode.TextFit or TextHorizontalMode.TextAlign or TextHorizontalMode.TextMid;
        // Oblique must be finite and strictly inside plus or minus half pi (about 1.5708 radians),
        // the vertical mode must be a defined enum value, the tag is capped at 255 characters and
        // the text must pass the plain-attribute test.
        if (complex || !Enum.IsDefined(typeof(TextVerticalMode), attribute.VerticalMode) || !double.IsFinite(attribute.Oblique) || Math.Abs(attribute.Oblique) >= Math.PI / 2 || !StructureWriteValidation.IsPlainAttribute(attribute.TextString) || attribute.Tag.Length > 255)
        {
            throw new DomainException("UNSUPPORTED_ATTRIBUTE_TYPE", "Literal edits require a bounded native variable single-line attribute with left/center/right alignment; fields, fit/aligned and multiline content remain unsupported.");
        }
        // Any persistent reactor means another object depends on this attribute, so the edit is
        // refused.
        using var persistent = attribute.GetPersistentReactorIds();
        if (persistent.Count != 0)
        {
            throw new DomainException("UNSUPPORTED_ATTRIBUTE_TYPE", "Attribute text has persistent dependencies; edit it through its owning association.");
        }
        CadModifier.CheckGeometry(attribute, check);
    }

    /// <summary>
    /// Requires an exact BlockReference owned directly by the requested space; the second test also
    /// requires the top-level space resolved from the insertion to match.
    /// </summary>
    private static BlockReference Root(ObjectId id, Database db, Transaction tr, ObjectId space)
    {
        if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference reference || reference.GetType() != typeof(BlockReference) || reference.OwnerId != space)
        {
            throw new DomainException("OUT_OF_SCOPE", "Attribute edits address one exact native top-level insertion in the requested active Model or paper layout.");
        }
        var scope = CadBlockSpace.RequireTopLevel(reference, db, tr);
        if (scope.Space != space)
        {
            throw new DomainException("OUT_OF_SCOPE", "Attribute insertion belongs to a different layout space.");
        }
        // The definition must be an exact BlockTableRecord in the database block table; dynamic,
        // annotative, anonymous, layout, dependent and external or overlay blocks are refused.
        if (tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead) is not BlockTableRecord definition ||
            definition.GetType() != typeof(BlockTableRecord) ||
            definition.OwnerId != db.BlockTableId ||
            reference.IsDynamicBlock ||
            reference.Annotative == AnnotativeStates.True ||
            definition.IsDynamicBlock ||
            definition.IsAnonymous ||
            definition.IsLayout ||
            definition.IsDependent ||
            definition.IsFromExternalReference ||
            definition.IsFromOverlayReference)
        {
            throw new DomainException("UNSUPPORTED_BLOCK_TYPE", "Literal occurrence edits require an ordinary static local insertion; definitions, dynamic/anonymous and external-reference blocks remain protected.");
        }
        return reference;
    }

    /// <summary>
    /// Returns the insertion's attribute ids in collection order, failing on any null, invalid,
    /// erased, non-exact or foreign entry.
    /// </summary>
    private static ObjectId[] Attributes(BlockReference reference, Transaction tr, Action check)
    {
        var values = new List<ObjectId>();
        long identity = 0;
        foreach (ObjectId id in reference.AttributeCollection)
        {
            check();
            if (id.IsNull || !id.IsValid || id.IsErased || id.IsEffectivelyErased ||
                tr.GetObject(id, OpenMode.ForRead) is not AttributeReference attribute ||
                attribute.GetType() != typeof(AttributeReference) ||
                attribute.OwnerId != reference.ObjectId)
            {
                throw new DomainException("ATTRIBUTE_NOT_IN_BLOCK", "Insertion contains an erased, custom or foreign attribute member.");
            }
            // The budget adds each handle string's length plus 3; 1000 attributes with 5-character
            // handles total 8000, far below 237568. The checked block throws on overflow instead
            // of wrapping.
            checked { identity += id.Handle.ToString().Length + 3; }
            if (identity > 237568L)
            {
                throw new DomainException("ENTITY_TOO_LARGE", "Owned attribute identities exceed the actual bounded byte budget.");
            }
            values.Add(id);
        }
        return values.ToArray();
    }

    /// <summary>
    /// Reads only; on success it records edit.Text in stagedText, so a later edit of the same
    /// attribute in the batch must expect that text.
    /// </summary>
    public static Resolved Resolve(SetAttributeEdit edit, Database db, Transaction tr, ObjectId space, Func<ObjectId, LayerWriteState> layerState,
        IDictionary<ObjectId, string> stagedText, Action check)
    {
        check();
        var blockId = CadStructureWriter.Find(db, edit.BlockHandle);
        var reference = Root(blockId, db, tr, space);
        var attrId = CadStructureWriter.Find(db, edit.AttributeHandle);
        // Ownership is tested against the full validated list, so an attribute handle from another
        // insertion is rejected.
        if (!Attributes(reference, tr, check).Contains(attrId))
        {
            throw new DomainException("ATTRIBUTE_NOT_IN_BLOCK", "attribute_handle is not owned by the specified top-level insertion.");
        }
        var attribute = (AttributeReference)tr.GetObject(attrId, OpenMode.ForRead);
        if (edit.ContentType == "mtext") NativeAttributeMText377.RequireLiteral(attribute, check);
        else Plain(attribute, check);
        // The insertion's layer and the attribute's layer must both allow attribute writes.
        layerState(reference.LayerId).RequireAttributeWrite();
        layerState(attribute.LayerId).RequireAttributeWrite();
        NativeAttributeMText377.CheckReplacementFont(attribute, edit, tr, check);
        // Staged text wins over stored text: if an earlier edit changed "X" to "Y", this edit must
        // expect "Y" or it fails with a mismatch.
        string current = stagedText.TryGetValue(attrId, out var staged) ? staged :
            edit.ContentType == "mtext" ? NativeAttributeMText377.Contents(attribute, check) : attribute.TextString;
        if (current != edit.ExpectedText)
        {
            throw new DomainException("ATTRIBUTE_TEXT_MISMATCH", "Stored occurrence text differs from expected_text; refresh inspect_block.");
        }
        // Staging is updated only after every check passed, so a failed resolve leaves it as it
        // was.
        stagedText[attrId] = edit.Text;
        return new Resolved(blockId, attrId, attribute.Tag);
    }

    /// <summary>
    /// Captures the properties a literal text change must keep, as one JSON element for comparison.
    /// Left/baseline text anchors on Position and also records AlignmentPoint; other alignments
    /// anchor on AlignmentPoint and omit Position, which AdjustAlignment recomputes for them.
    /// </summary>
    private static JsonElement Snapshot(AttributeReference attribute)
    {
        bool left = attribute.HorizontalMode == TextHorizontalMode.TextLeft &&
                    attribute.VerticalMode == TextVerticalMode.TextBase;
        var position = left ? attribute.Position : attribute.AlignmentPoint;
        return Wire.Element(new
        {
            text = attribute.TextString,
            tag = attribute.Tag,
            position = new[] { position.X, position.Y, position.Z },
            alignment_point = left ? new[] { attribute.AlignmentPoint.X, attribute.AlignmentPoint.Y, attribute.AlignmentPoint.Z } : default(double[]?),
            height = attribute.Height,
            rotation = attribute.Rotation,
            width_factor = attribute.WidthFactor,
            oblique = attribute.Oblique,
            thickness = attribute.Thickness,
            horizontal_mode = (int)attribute.HorizontalMode,
            vertical_mode = (int)attribute.VerticalMode,
            normal = new[] { attribute.Normal.X, attribute.Normal.Y, attribute.Normal.Z },
            invisible = attribute.Invisible,
            is_constant = attribute.IsConstant,
            is_mtext = attribute.IsMTextAttribute,
            lock_position = attribute.LockPositionInBlock,
            mirrored_x = attribute.IsMirroredInX,
            mirrored_y = attribute.IsMirroredInY,
            style_handle = HandleText(attribute.TextStyleId),
            metadata = CadBlockMover.PreservedProperties(attribute),
            extension_dictionary_handle = HandleText(attribute.ExtensionDictionary)
        });
    }

    /// <summary>
    /// Multiline content is handed off entirely; for single-line text the checks and the
    /// expected-text comparison are repeated at write time.
    /// </summary>
    private static void Edit(AttributeReference attribute, SetAttributeEdit edit, Database db, Transaction tr, Action check)
    {
        if (edit.ContentType == "mtext")
        {
            NativeAttributeMText377.Apply(attribute, edit, tr, check);
            return;
        }
        Plain(attribute, check);
        if (attribute.TextString != edit.ExpectedText)
        {
            throw new DomainException("ATTRIBUTE_TEXT_MISMATCH", "Attribute text changed before native literal replacement.");
        }
        var id = attribute.ObjectId;
        var owner = attribute.OwnerId;
        // Clone keeps each value usable apart from the snapshot's document; the text entry is then
        // replaced so that the new text is the only expected change.
        var before = Snapshot(attribute).EnumerateObject().ToDictionary(
            p => p.Name, p => p.Value.Clone(), StringComparer.Ordinal);
        before["text"] = Wire.Element(edit.Text);
        check();
        attribute.TextString = edit.Text;
        // Non-left or non-baseline text needs AdjustAlignment so its computed placement follows
        // the new text.
        if (attribute.HorizontalMode != TextHorizontalMode.TextLeft || attribute.VerticalMode != TextVerticalMode.TextBase)
        {
            check();
            attribute.AdjustAlignment(db);
        }
        // Validation repeats because the new text or realignment could leave the supported set.
        Plain(attribute, check);
        // Identity, owner and every snapshot property other than text must match what was recorded
        // before the write.
        if (attribute.ObjectId != id || attribute.OwnerId != owner ||
            !BlockMoveGeometry.SameProperties(Wire.Element(before), Snapshot(attribute)))
        {
            throw new DomainException("ATTRIBUTE_TEXT_MISMATCH", "Native literal replacement changed attribute ownership, alignment anchor or unrequested formatting/properties.");
        }
    }

    /// <summary>
    /// A detached attribute has a null ObjectId; anything resident in a database is refused here.
    /// </summary>
    public static void Preview(AttributeReference detached, SetAttributeEdit edit, Database db, Transaction tr, Action check)
    {
        if (!detached.ObjectId.IsNull)
        {
            throw new DomainException("API_EXCEPTION", "Attribute preview must be detached.");
        }
        Edit(detached, edit, db, tr, check);
    }

    /// <summary>
    /// Second phase: Root and the ownership check run again on the ids from Resolve, since the
    /// database may have changed between phases.
    /// </summary>
    public static void Apply(SetAttributeEdit edit, ObjectId rootId, ObjectId attributeId, ObjectId space, Database db, Transaction tr, Action check)
    {
        var reference = Root(rootId, db, tr, space);
        var attrs = Attributes(reference, tr, check);
        if (!attrs.Contains(attributeId)) throw new DomainException("ATTRIBUTE_NOT_IN_BLOCK", "Attribute ownership changed before apply.");
        var definition = reference.BlockTableRecord; var owner = reference.OwnerId;
        Edit((AttributeReference)tr.GetObject(attributeId, OpenMode.ForWrite), edit, db, tr, check);
        // The insertion must keep its id, owner and definition, the definition must not be erased,
        // and the attribute list must match the earlier one in the same order.
        if (reference.ObjectId != rootId || reference.OwnerId != owner || reference.BlockTableRecord != definition ||
            definition.IsErased || definition.IsEffectivelyErased ||
            !attrs.SequenceEqual(Attributes(reference, tr, check)))
        {
            throw new DomainException("ATTRIBUTE_TEXT_MISMATCH", "Literal replacement changed the block owner, definition or attribute collection.");
        }
    }

    /// <summary>
    /// Null ids become null in the JSON snapshot.
    /// </summary>
    internal static string? HandleText(ObjectId id) => id.IsNull ? null : id.Handle.ToString();
    internal sealed record Resolved(ObjectId Block, ObjectId Attribute, string Tag);
}
