/*
 * Reads and edits the multiline text carried by attribute references and definitions, treating the
 * MText that the native getter returns as a borrowed wrapper. Acquire and Release bracket every
 * use in try/finally, and each one refuses to adopt or dispose a wrapper whose ownership does not
 * match that of a borrowed view. Read builds a reporting snapshot, while RequireLiteral and
 * CheckReplacementFont gate an edit before it runs. Preview tries the new Contents on a detached
 * clone and then re-reads the source to prove it is untouched. Apply writes the borrowed wrapper
 * and calls UpdateMTextAttribute, then compares the JSON snapshots from Root and Definition
 * against those taken before the write. The caller's check callback runs between steps and is
 * shared with every ModelInventoryBudget built here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Teigha.Colors;

namespace NanoCADBridge
{
    internal static class NativeAttributeMText377
    {
        /// <summary>
        /// True only for an attribute reference or definition flagged as multiline; plain DBText
        /// and single-line attributes give false, so Read returns null for them.
        /// </summary>
        internal static bool IsMultiline(DBText source) =>
            (source is AttributeReference r && r.IsMTextAttribute) || (source is AttributeDefinition d && d.IsMTextAttributeDefinition);

        /// <summary>Acquire the native getter's returned wrapper without Dispose/adoption.</summary>
        internal static MText? Acquire(DBText source)
        {
            // Chooses the getter that matches the runtime type; any other source, or a
            // non-multiline one, yields null, which every caller rejects through Need.
            MText? value = source is AttributeReference reference && reference.IsMTextAttribute ? reference.MTextAttribute :
                source is AttributeDefinition definition && definition.IsMTextAttributeDefinition ? definition.MTextAttributeDefinition : null;
            // An AutoDelete wrapper owns its native object, and a zero handle has nothing behind
            // it, so neither is a borrowed view; finalization is suppressed so the garbage
            // collector never disposes the rejected wrapper.
            if (value is not null && (value.AutoDelete || value.UnmanagedObject == IntPtr.Zero))
            {
                System.GC.SuppressFinalize(value);
                throw new DomainException("UNSAFE_NATIVE_BINDING", "The native attribute getter did not return a live nonowning MText wrapper; it was not adopted or disposed.");
            }
            return value;
        }

        /// <summary>
        /// Null is a no-op, which lets finally blocks call this unconditionally, including after a
        /// caller has already released and nulled its variable.
        /// </summary>
        internal static void Release(MText? value)
        {
            if (value is null) return;
            // A wrapper that became AutoDelete after Acquire is not disposed; it throws instead,
            // leaving the native object alone.
            if (value.AutoDelete)
            {
                System.GC.SuppressFinalize(value);
                throw new DomainException("UNSAFE_NATIVE_BINDING", "Borrowed native attribute MText ownership changed; the wrapper was not disposed.");
            }
            value.Dispose();
        }

        /// <summary>Every returned value is a distinct AutoDelete MText wrapper with its own handle, detached from any database and owner.</summary>
        private static MText CloneDefinition(MText source)
        {
            object? result = source.Clone();
            if (result is MText detached && detached.GetType() == typeof(MText) && detached.AutoDelete && detached.UnmanagedObject != IntPtr.Zero && detached.UnmanagedObject != source.UnmanagedObject &&
                detached.ObjectId.IsNull && detached.OwnerId.IsNull) return detached;
            // A rejected result that is a separate wrapper has its finalizer suppressed; if Clone
            // returned the source itself, nothing is touched.
            if (result is DisposableWrapper wrapper && !ReferenceEquals(wrapper, source)) System.GC.SuppressFinalize(wrapper);
            throw new DomainException("UNSAFE_NATIVE_CLONE", "Native multiline clone did not return a distinct owned detached MText; an unproved alias was not adopted or disposed.");
        }

        /// <summary>
        /// DoesNotReturnIf(false) lets nullable analysis treat a value as non-null after Need(value
        /// is not null, ...), which is why callers dereference borrowed wrappers without further
        /// checks.
        /// </summary>
        private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value, string message)
        {
            if (!value) throw new DomainException("UNSUPPORTED_ATTRIBUTE_TYPE", message);
        }

        private static double[] Point(Point3d value) => new[] { value.X, value.Y, value.Z };
        private static double[] Vector(Vector3d value) => new[] { value.X, value.Y, value.Z };

        /// <summary>
        /// Exactly one type string is chosen, falling back to the ColorMethod name; aci is filled
        /// only for ACI colors and rgb only for true colors, so ACI 1 gives type "aci", aci 1 and
        /// rgb null.
        /// </summary>
        private static object Color(global::Teigha.Colors.Color value) => new
        {
            type = value.IsByLayer ? "by_layer" : value.IsByBlock ? "by_block" : value.IsByAci ? "aci" :
                value.IsByColor ? "true_color" : value.ColorMethod.ToString(),
            aci = value.IsByAci ? (int?)value.ColorIndex : null,
            rgb = value.IsByColor ? new int[] { value.Red, value.Green, value.Blue } : null
        };

        private static object Appearance(MText text, Action check)
        {
            using var fill = text.BackgroundFillColor;
            Transparency transparency = text.BackgroundTransparency;
            // Column heights are read only for static columns; each column calls check and is
            // added to the budget before it is stored.
            bool columns = text.ColumnType == ColumnType.StaticColumns;
            List<double> heights = new();
            var budget = new ModelInventoryBudget(check);
            if (columns)
                for (int i = 0; i < text.ColumnCount; i++)
                {
                    check();
                    var height = text.GetColumnHeight(i);
                    budget.Add(height);
                    heights.Add(height);
                }
            var metric = new
            {
                background_fill = text.BackgroundFill,
                use_background_color = text.UseBackgroundColor,
                background_scale_factor = text.BackgroundScaleFactor,
                background_color = Color(fill),
                background_transparency = new { alpha = transparency.Alpha, by_alpha = transparency.IsByAlpha, by_layer = transparency.IsByLayer, by_block = transparency.IsByBlock },
                column_type = text.ColumnType.ToString(),
                column_width = text.ColumnWidth,
                column_gutter_width = text.ColumnGutterWidth,
                column_auto_height = text.ColumnAutoHeight,
                column_flow_reversed = text.ColumnFlowReversed,
                column_count = columns ? text.ColumnCount : (int?)null,
                column_heights = heights,
                column_height = text.ColumnType == ColumnType.DynamicColumns && !text.ColumnAutoHeight ? text.Height : (double?)null,
                saved_properties = EntityAdapter.StoredProperties(text)
            };
            // The assembled object is added to the budget as a whole, on top of the per-column
            // heights added above.
            budget.Add(metric);
            return metric;
        }

        /// <summary>
        /// Builds the JSON snapshot of the embedded MText's stored definition; Preview and Apply
        /// compare its GetRawText before and after a change, so any field added here becomes part
        /// of that equality test.
        /// </summary>
        private static JsonElement Definition(MText text, Action check)
        {
            using ResultBuffer? buffer = text.XData;
            using ObjectIdCollection reactors = text.GetPersistentReactorIds();
            var budget = new ModelInventoryBudget(check);
            List<string?> reactorHandles = new();
            foreach (ObjectId reactor in reactors)
            {
                check();
                // A null reactor id is recorded as null rather than as a handle string.
                reactorHandles.Add(reactor.IsNull ? null : reactor.Handle.ToString());
                budget.Add(reactorHandles[^1]);
            }

            // Reactor handles are sorted ordinally, so two snapshots of the same reactors compare
            // equal whatever order the collection yields them in.
            var definition = Wire.Element(new
            {
                location = Point(text.Location), normal = Vector(text.Normal), direction = Vector(text.Direction),
                width = text.Width, text_height = text.TextHeight,
                attachment = text.Attachment.ToString(),
                line_spacing_style = text.LineSpacingStyle.ToString(),
                line_spacing_factor = text.LineSpacingFactor,
                flow_direction = text.FlowDirection.ToString(),
                text_style_id = text.TextStyleId.IsNull ? null : text.TextStyleId.Handle.ToString(),
                appearance = Appearance(text, check),
                preserved_properties = CadBlockMover.PreservedProperties(text),
                xdata = buffer is null ? null : NativeOwnedMetadata.Buffer(buffer, check, budget.Add, "buffer"),
                persistent_reactor_ids = reactorHandles.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
                extension_dictionary_handle = text.ExtensionDictionary.IsNull ? null : text.ExtensionDictionary.Handle.ToString()
            });
            budget.Add(definition);
            return definition;
        }

        /// <summary>
        /// Returns null for non-multiline sources; otherwise it borrows the MText, requires it to
        /// be exactly MText, budgets its Contents and checks its geometry before reading anything
        /// else.
        /// </summary>
        internal static object? Read(DBText source, Func<ObjectId, EntityRef?> reference, Action check)
        {
            if (!IsMultiline(source)) return null;
            check();
            MText? borrowed = Acquire(source);
            try
            {
                Need(borrowed is not null && borrowed.GetType() == typeof(MText), "Native multiline definition is unavailable or custom; no truncated text is returned.");
                new ModelInventoryBudget(check).Add(borrowed.Contents);
                CadModifier.CheckGeometry(borrowed, check);
                ObjectId styleId = borrowed.TextStyleId;
                // The style counts as referenced only if its id is non-null, valid and not erased,
                // and if looking up its handle in the source's database returns that same id;
                // otherwise text_style is null and style_reason explains why.
                bool styleReference = !styleId.IsNull && styleId.IsValid && !styleId.IsErased && !styleId.IsEffectivelyErased &&
                    source.Database is not null && source.Database.TryGetObjectId(styleId.Handle, out ObjectId styleAddress) && styleAddress == styleId;
                using ObjectIdCollection sourceReactors = source.GetPersistentReactorIds();
                using ObjectIdCollection embeddedReactors = borrowed.GetPersistentReactorIds();
                string contents = borrowed.Contents;
                string plain = MTextContent.PlainText(borrowed.Contents);
                double[] location = Point(borrowed.Location);
                double[] normal = Vector(borrowed.Normal);
                double[] direction = Vector(borrowed.Direction);
                double width = borrowed.Width;
                double height = borrowed.TextHeight;
                AttachmentPoint attachment = borrowed.Attachment;
                string attachmentName = attachment.ToString();
                LineSpacingStyle spacing = borrowed.LineSpacingStyle;
                string spacingName = spacing.ToString();
                double spacingFactor = borrowed.LineSpacingFactor;
                FlowDirection flow = borrowed.FlowDirection;
                string flowName = flow.ToString();
                // The reference callback runs only for a proven style id, so it is never handed an
                // id that is absent or erased.
                EntityRef? textStyle = styleReference ? reference(styleId) : null;
                string? styleReason = styleReference ? null : "Native MText style identity is absent or unavailable; no font/effective inheritance is guessed.";
                object? contentAppearance = Appearance(borrowed, check);
                // True when either the attribute or its embedded MText has fields.
                bool structuredContents = source.HasFields || borrowed.HasFields;
                // All of these conditions must hold: a non-constant attribute reference
                // (definitions always give false), no fields on either object, not annotative, no
                // persistent reactors on either, an embedded MText that is not database-resident
                // and has no extension dictionary, a resolved style, no columns, and Contents that
                // MTextEditContent accepts as canonical.
                bool canonical = source is AttributeReference standalone && !standalone.IsConstant &&
                    !source.HasFields && !borrowed.HasFields && source.Annotative != AnnotativeStates.True &&
                    sourceReactors.Count == 0 && embeddedReactors.Count == 0 && borrowed.ObjectId.IsNull &&
                    borrowed.ExtensionDictionary.IsNull && styleReference && borrowed.ColumnType == ColumnType.NoColumns &&
                    MTextEditContent.IsCanonical(borrowed.Contents);
                // The anonymous result is built inside try, so every value is read before finally
                // releases the borrowed wrapper.
                return new
                {
                    contents = contents, plain_text = plain,
                    location, normal, direction, width, text_height = height, attachment = attachmentName,
                    line_spacing_style = spacingName, line_spacing_factor = spacingFactor, flow_direction = flowName,
                    text_style = textStyle, style_reason = styleReason,
                    appearance = contentAppearance,
                    structured_contents = structuredContents, safe_header_mutation = canonical
                };
            }
            finally { Release(borrowed); }
        }

        internal static string? Contents(AttributeReference source, Action check)
        {
            check();
            MText? value = Acquire(source);
            // The returned string is kept after Release disposes the wrapper.
            try { Need(value is not null, "Native multiline definition is unavailable."); return value.Contents; }
            finally { Release(value); }
        }

        /// <summary>
        /// Gate for literal multiline edits: cheap checks on the attribute itself run before the
        /// MText is borrowed; then the embedded MText must carry plain literal paragraphs with no
        /// fields, columns, extension dictionary or reactors, and the geometry of both objects is
        /// checked.
        /// </summary>
        internal static void RequireLiteral(AttributeReference source, Action check)
        {
            check();
            Need(source.GetType() == typeof(AttributeReference) && source.IsMTextAttribute && !source.IsConstant && !source.HasFields &&
                source.Annotative != AnnotativeStates.True, "Literal multiline edits require an existing native variable nonannotative occurrence without Fields; no conversion is performed.");
            using ObjectIdCollection sourceReactors = source.GetPersistentReactorIds();
            Need(sourceReactors.Count == 0, "The occurrence has persistent associations requiring its owning edit route.");
            MText? value = Acquire(source);
            try
            {
                Need(value is not null && value.GetType() == typeof(MText) && value.ObjectId.IsNull && !value.HasFields &&
                    value.ExtensionDictionary.IsNull && value.ColumnType == ColumnType.NoColumns &&
                    MTextEditContent.IsCanonical(value.Contents), "The native multiline definition is not ordinary literal paragraphs; it remains readable, but replacement needs its formatted/Field/column route.");
                using ObjectIdCollection reactors = value.GetPersistentReactorIds();
                Need(reactors.Count == 0, "Embedded MText has persistent dependencies requiring its owning content route.");
                CadModifier.CheckGeometry(source, check);
                CadModifier.CheckGeometry(value, check);
            }
            finally { Release(value); }
        }

        internal static void CheckReplacementFont(AttributeReference source, SetAttributeEdit edit, Transaction tx, Action check)
        {
            // A non-mtext edit is checked against the attribute's own style using the raw text; an
            // mtext edit is checked against the embedded MText's style using the text produced by
            // MTextContent.PlainText.
            if (edit.ContentType != "mtext") { FontCoverage.Require(tx, source.TextStyleId, edit.Text); return; }
            MText? definition = Acquire(source);
            try
            {
                Need(definition is not null, "Native multiline font definition is unavailable.");
                check();
                FontCoverage.Require(tx, definition.TextStyleId, MTextContent.PlainText(edit.Text));
            }
            finally { Release(definition); }
        }

        /// <summary>
        /// Snapshots the attribute's own identity and properties so that Apply can show the write
        /// changed only the embedded Contents; object_identity is captured only when the attribute
        /// has an ObjectId.
        /// </summary>
        private static JsonElement Root(AttributeReference source, Transaction tx, Action check)
        {
            using ResultBuffer? buffer = source.XData;
            var budget = new ModelInventoryBudget(check);
            string tag = source.Tag;
            bool invisible = source.Invisible;
            bool constant = source.IsConstant;
            bool multiline = source.IsMTextAttribute;
            bool lockPosition = source.LockPositionInBlock;
            bool mirroredX = source.IsMirroredInX;
            bool mirroredY = source.IsMirroredInY;
            object? preserved = CadBlockMover.PreservedProperties(source);
            string layer = source.LayerId.Handle.ToString();
            string linetype = source.LinetypeId.Handle.ToString();
            string? extension = source.ExtensionDictionary.IsNull ? null : source.ExtensionDictionary.Handle.ToString();
            object?[]? xdata = buffer is null ? null : NativeOwnedMetadata.Buffer(buffer, check, budget.Add, "buffer");
            JsonElement? identity = source.ObjectId.IsNull ? null : NativeOwnedMetadata.Capture(source, tx, check);
            var value = new
            {
                tag,
                invisible,
                constant,
                multiline,
                lock_position = lockPosition,
                mirrored_x = mirroredX,
                mirrored_y = mirroredY,
                preserved_properties = preserved,
                layer,
                linetype,
                extension_dictionary_handle = extension,
                xdata,
                object_identity = identity
            };
            var element = Wire.Element(value);
            budget.Add(element);
            return element;
        }

        /// <summary>
        /// Dry run: the new text is set only on a detached clone, and the source is re-read
        /// afterward to confirm it is unchanged.
        /// </summary>
        internal static void Preview(AttributeReference source, SetAttributeEdit edit, string? preceding, Action check)
        {
            RequireLiteral(source, check);
            MText? live = Acquire(source);
            MText? replacement = null;
            string before; JsonElement definitionBefore;
            try
            {
                Need(live is not null, "Native multiline definition is unavailable.");
                before = live.Contents;
                // When preceding is supplied, it is compared with expected_text in place of the
                // stored Contents.
                Need((preceding ?? before) == edit.ExpectedText, "Stored or preceding multiline Contents differ from expected_text.");
                definitionBefore = Definition(live, check);
                replacement = CloneDefinition(live);
                // The clone must produce the same definition snapshot as the live MText before it
                // is edited; otherwise the comparison below would prove nothing.
                Need(Definition(replacement, check).GetRawText() == definitionBefore.GetRawText(), "Native MText clone changed its stored definition.");
                // The live wrapper is released early and nulled, so the Release in finally
                // receives null and returns.
                Release(live); live = null;
                replacement.Contents = edit.Text;
                check();
                CadModifier.CheckGeometry(replacement, check);
                // Both the requested Contents and an unchanged definition must read back from the
                // clone.
                Need(replacement.Contents == edit.Text && Definition(replacement, check).GetRawText() == definitionBefore.GetRawText(),
                    "Native multiline preparation changed unrequested definition/style/placement.");
            }
            finally { Release(live); replacement?.Dispose(); GC.KeepAlive(source); }
            // The source is borrowed again to prove that neither its Contents nor its definition
            // changed while the clone was edited.
            MText? unchanged = Acquire(source);
            try { Need(unchanged is not null && unchanged.Contents == before && Definition(unchanged, check).GetRawText() == definitionBefore.GetRawText(), "Multiline preparation changed the retained source definition."); }
            finally { Release(unchanged); GC.KeepAlive(source); }
        }

        internal static void Apply(AttributeReference source, SetAttributeEdit edit, Transaction tx, Action check)
        {
            // Only a resident attribute that is open for write is accepted, since its ObjectId and
            // OwnerId are recorded and compared after the write.
            Need(!source.ObjectId.IsNull && source.IsWriteEnabled, "Native multiline replacement requires the actual resident write-open occurrence.");
            RequireLiteral(source, check);
            ObjectId id = source.ObjectId;
            ObjectId owner = source.OwnerId;
            // The root snapshot is taken before any write, for the comparison at the end.
            JsonElement rootBefore = Root(source, tx, check);
            MText? definition = Acquire(source);
            JsonElement definitionBefore;
            try
            {
                // Unlike Preview, there is no preceding override: the stored Contents themselves
                // must equal expected_text.
                Need(definition is not null && definition.Contents == edit.ExpectedText, "Stored multiline Contents differ from expected_text.");
                definitionBefore = Definition(definition, check);
                check();
                // The write goes to the borrowed wrapper, which is then released in finally before
                // the attribute is updated.
                definition.Contents = edit.Text;
            }
            finally { Release(definition); GC.KeepAlive(source); }
            check();
            // Called after the borrowed wrapper is released, with check run before and after it.
            source.UpdateMTextAttribute();
            GC.KeepAlive(source);
            check();
            // The literal-edit gate is checked again, so an update that introduced fields,
            // columns, reactors or non-canonical text is rejected.
            RequireLiteral(source, check);
            MText? result = Acquire(source);
            try
            {
                // The new Contents, the same id and owner, and equal root and definition snapshots
                // are all required; any difference throws.
                Need(result is not null && result.Contents == edit.Text && source.ObjectId == id && source.OwnerId == owner && Root(source, tx, check).GetRawText() == rootBefore.GetRawText() &&
                    Definition(result, check).GetRawText() == definitionBefore.GetRawText(),
                    "Native multiline replacement did not retain its requested Contents, root identity/owner/tag or native MText definition/style/placement.");
            }
            finally { Release(result); GC.KeepAlive(source); }
        }
    }
}
