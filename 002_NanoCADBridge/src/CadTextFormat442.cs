/*
 * Reads, checks and rewrites the format of plain single-line DBText: style, height, width factor,
 * rotation, oblique, horizontal and vertical modes, and anchor points. Capture takes a snapshot of
 * the stored values and of the data formatting must not touch, and hashes both into a token;
 * TryRead hands that token out. Execute resolves every SetTextFormat442 operation into a plan
 * inside one transaction before writing anything. It then assigns each target, reads the text
 * back, rejects any drift, and commits only when every row and the serialized result pass. Create
 * applies the same assignment to newly drafted text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using NanoCAD.Contracts;
using NanoCAD.Ipc;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using Exception = System.Exception;

namespace NanoCADBridge;

/// <summary>Native formatting for ordinary single-line DBText.</summary>
internal static class CadTextFormat442 {
    /// <summary>
    /// This text heads the warnings of every result Execute returns, whether it succeeds, fails, or
    /// was already committed.
    /// </summary>
    const string RollbackWarning="ROLLBACK_NOT_GUARANTEED: A failure after native work starts can leave partial changes. If the outcome is unknown, inspect the affected document state before further writes and retain the original operation_id.";
    /// <summary>
    /// Byte ceiling for the serialized result; it is checked before commit, so an oversized result
    /// fails without committing.
    /// </summary>
    const int PerRequestWatermarkBytes=241664;
    /// <summary>
    /// DoesNotReturnIf lets nullable analysis treat the checked condition as true after the call,
    /// so values such as owner or record can be used without further null checks.
    /// </summary>
    static void Need([DoesNotReturnIf(false)] bool yes, string message, string code = "UNSUPPORTED_TEXT_FORMAT") {
        if (!yes) throw new DomainException(code, message);
    }
    /// <summary>
    /// These arrays are the JSON shape for points and vectors in snapshots and in result rows.
    /// </summary>
    static double[] P(Point3d p) => [p.X, p.Y, p.Z]; static double[] V(Vector3d p) => [p.X, p.Y, p.Z];
    static Point3d P(Point3 p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Every handle in tokens and results passes through the same normalization, so equal objects
    /// give equal strings.
    /// </summary>
    static string Id(ObjectId id) => Validation.NormalizeHandle(id.Handle.ToString());
    /// <summary>
    /// The tolerance combines an absolute and a relative term, and NaN or infinity is never near.
    /// For example, 1000 and 1000.000000005 differ by 5e-9 against a bound of about 1.1e-8, so they
    /// match. By contrast, 1 and 1.000000005 exceed the bound of about 1e-9.
    /// </summary>
    static bool Near(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a-b) <= 1e-9+1e-11*Math.Max(Math.Abs(a),Math.Abs(b));
    static bool Same(Point3d a, Point3d b) => a.DistanceTo(b) <= Tolerance.Global.EqualPoint;
    /// <summary>
    /// Aligned and Fit are the two-anchor modes, where Position and AlignmentPoint together define
    /// the text.
    /// </summary>
    static bool Two(TextHorizontalMode h) => h is TextHorizontalMode.TextAlign or TextHorizontalMode.TextFit;
    /// <summary>
    /// Left/baseline is the only combination where Position rather than AlignmentPoint is the
    /// authoritative point.
    /// </summary>
    static bool Baseline(Values v) => v.H==TextHorizontalMode.TextLeft && v.V==TextVerticalMode.TextBase;
    /// <summary>Position also anchors the first point of Aligned/Fit, not its midpoint.</summary>
    static Point3d Anchor(Values v) => Baseline(v) || Two(v.H) ? v.Position : v.Alignment;
    /// <summary>
    /// Parses wire names; "middle" maps to TextMid here but to TextVerticalMid in Vertical, so each
    /// mode needs its own parser.
    /// </summary>
    static TextHorizontalMode H(string s)=>s switch {"left"=>TextHorizontalMode.TextLeft,"center"=>TextHorizontalMode.TextCenter,"right"=>TextHorizontalMode.TextRight,"aligned"=>TextHorizontalMode.TextAlign,"middle"=>TextHorizontalMode.TextMid,"fit"=>TextHorizontalMode.TextFit,_=>throw new DomainException("INVALID_ARGUMENT","Unknown horizontal mode.",false)};
    static TextVerticalMode Vertical(string s)=>s switch {"baseline"=>TextVerticalMode.TextBase,"bottom"=>TextVerticalMode.TextBottom,"middle"=>TextVerticalMode.TextVerticalMid,"top"=>TextVerticalMode.TextTop,_=>throw new DomainException("INVALID_ARGUMENT","Unknown vertical mode.",false)};
    /// <summary>
    /// Inverse of H; an unmapped enum value falls back to its enum name rather than throwing.
    /// </summary>
    static string Name(TextHorizontalMode h)=>h switch {TextHorizontalMode.TextLeft=>"left",TextHorizontalMode.TextCenter=>"center",TextHorizontalMode.TextRight=>"right",TextHorizontalMode.TextAlign=>"aligned",TextHorizontalMode.TextMid=>"middle",TextHorizontalMode.TextFit=>"fit",_=>h.ToString()};
    static string Name(TextVerticalMode v)=>v switch {TextVerticalMode.TextBase=>"baseline",TextVerticalMode.TextBottom=>"bottom",TextVerticalMode.TextVerticalMid=>"middle",TextVerticalMode.TextTop=>"top",_=>v.ToString()};
    /// <summary>
    /// Holds exactly the format state that Desired computes, Assign writes and Execute compares on
    /// readback.
    /// </summary>
    sealed record Values(ObjectId Style,double Height,double Width,double Rotation,double Oblique,
        TextHorizontalMode H,TextVerticalMode V,Point3d Position,Point3d Alignment,Vector3d Normal);
    /// <summary>
    /// Preserved holds the JSON of everything formatting must leave unchanged; Token hashes it
    /// together with the observed values.
    /// </summary>
    sealed record Snapshot(Values Values,JsonElement Preserved,string Token);
    /// <summary>
    /// Source is the text opened for read in the resolving transaction; Execute upgrades it for
    /// write.
    /// </summary>
    sealed record Plan(DBText Source,SetTextFormat442 Edit,Snapshot Before,Values Target,string[] Warnings);
    static Values Stored(DBText t)=>new(t.TextStyleId,t.Height,t.WidthFactor,t.Rotation,t.Oblique,
        t.HorizontalMode,t.VerticalMode,t.Position,t.AlignmentPoint,t.Normal);
    static object Observed(Values v)=>new { Style=Id(v.Style),v.Height,v.Width,v.Rotation,v.Oblique,
        HorizontalMode=Name(v.H),VerticalMode=Name(v.V),Position=P(v.Position),Alignment=P(v.Alignment),Normal=V(v.Normal) };
    /// <summary>
    /// Rejects unsupported text before anything is read. Capture serves both the pre-edit snapshot
    /// and the post-write readback, so both pass the same checks.
    /// </summary>
    static Snapshot Capture(DBText text, Transaction tr, Action cancel) {
        cancel();
        // Subclasses, non-resident objects, text with fields and annotative text are
        // all rejected.
        Need(text.GetType()==typeof(DBText) && !text.ObjectId.IsNull && !text.HasFields && text.Annotative!=AnnotativeStates.True, "Use resident ordinary native TEXT, without Field ownership or alternate annotation contexts.");
        // The owner must be a layout block record (model or paper space) and must not come from an
        // external reference.
        var owner = tr.GetObject(text.OwnerId,OpenMode.ForRead) as BlockTableRecord;
        Need(owner != null && owner.IsLayout && !owner.IsFromExternalReference,"Use ordinary local Model/Paper TEXT.");
        Need(!CadDrawingGroups431.HasNonOrganizationalReactors(text,tr,cancel),  "Persistent TEXT relations need their owning format adapter.");
        var v = Stored(text);
        // Undefined enum values, non-positive height or width, a zero normal, and any non-finite
        // coordinate all stop the capture here.
        Need(Enum.IsDefined(typeof(TextHorizontalMode),v.H) && Enum.IsDefined(typeof(TextVerticalMode),v.V)
            && v.Height>0 && v.Width>0 && v.Normal.Length>0 &&
            new[]{v.Height,v.Width,v.Rotation,v.Oblique,v.Position.X,v.Position.Y,v.Position.Z,
                  v.Alignment.X,v.Alignment.Y,v.Alignment.Z,v.Normal.X,v.Normal.Y,v.Normal.Z}.All(double.IsFinite),
          "Stored TEXT format is incomplete or nonfinite.");
        // The style must belong to the text's own database style table, not merely exist.
        var style=tr.GetObject(v.Style,OpenMode.ForRead) as TextStyleTableRecord;
        Need(style!=null && style.OwnerId==text.Database.TextStyleTableId,"Native TEXT style is unavailable.");
        // The XData buffer is disposed in the finally block on success and on failure alike.
        var xdata=text.XData;
        try {
        // The budget accumulates the size of captured metadata, the XData buffer and the whole
        // element, bounding the snapshot.
        var budget=new ModelInventoryBudget(cancel);
        var ownedElement=Wire.Element(new{ Handle=Id(text.ObjectId),OwnerHandle=Id(text.OwnerId),text.TextString,
            Properties=CadBlockMover.PreservedProperties(text),Normal=V(v.Normal),text.Thickness,text.IsMirroredInX,text.IsMirroredInY,
            Metadata=NativeOwnedMetadata.Capture(text,tr,cancel),XData=xdata==null?null:NativeOwnedMetadata.Buffer(xdata,cancel,budget.Add,"buffer")});
        budget.Add(ownedElement);
        var preserved=ownedElement;
        // The token is the hex SHA-256 of the UTF-8 JSON of observed values, preserved data and
        // style metadata. Any change to the text or its style definition therefore invalidates
        // earlier tokens.
        var token=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{Observed=Observed(v),Preserved=preserved,Style=TextStyleMetadataReader.Read(style,cancel)},Wire.Json)));
        return new(v,preserved,token);
        } finally { xdata?.Dispose(); }
    }
    /// <summary>
    /// Uses the database's current top transaction. Cancellation propagates, while other failures
    /// become a non-throwing result: a domain error as "code: message", anything else by exception
    /// type name.
    /// </summary>
    internal static TextEditing442 TryRead(DBText text,Action cancel) { try {
        var tr=text.Database?.TransactionManager.TopTransaction;
        return tr==null ? new(null,false,"Resident read transaction unavailable.") : new(Capture(text,tr,cancel).Token,true,null);
    } catch(OperationCanceledException) { throw; } catch(Exception e) { return new(null,false,e is DomainException d?d.Error.code+": "+d.Message:"Native format snapshot unavailable: "+e.GetType().Name); } }
    /// <summary>
    /// Builds the target values from the edit, keeping the current value for each property that is
    /// null. Font check gaps become warnings.
    /// </summary>
    static Values Desired(DBText source,Snapshot before,SetTextFormat442 edit,Transaction tr,Action cancel,List<string> warnings) {
        // Rejects the edit when the caller's token no longer matches a fresh capture.
        Need(before.Token==edit.TextToken,"TEXT state changed; read a fresh text_token.","TEXT_STATE_CHANGED");
        var p=edit.Properties; var v=before.Values;
        // A new style must be a plain local TextStyleTableRecord of this database. Its font is
        // checked against the existing string, and only an unavailable check is downgraded to a
        // warning.
        var style=v.Style; if(p.TextStyleHandle!=null) { style=CadStructureWriter.Find(source.Database,p.TextStyleHandle);
            var record=tr.GetObject(style,OpenMode.ForRead) as TextStyleTableRecord; Need(record?.GetType()==typeof(TextStyleTableRecord)&&!record.IsDependent && record.OwnerId==source.Database.TextStyleTableId,"Choose an existing local native text style.","TEXT_STYLE_UNAVAILABLE");
            try { FontCoverage.Require(tr,style,source.TextString); } catch(DomainException e) when(e.Error.code=="FONT_CHECK_UNAVAILABLE") { warnings.Add("FONT_CHECK_UNAVAILABLE: Review actual required symbols in the changed native font."); } }
        var h=p.HorizontalMode==null?v.H:H(p.HorizontalMode); var vert=p.VerticalMode==null?v.V:Vertical(p.VerticalMode);
        // Aligned, Fit and Middle accept only baseline vertical mode. Aligned derives height, and
        // both two-anchor modes derive width and rotation, so setting those explicitly is refused.
        Need(!Two(h) || vert==TextVerticalMode.TextBase,"Aligned/Fit use native baseline vertical mode.","INVALID_ARGUMENT");
        Need(h!=TextHorizontalMode.TextMid || vert==TextVerticalMode.TextBase,"Native middle mode uses baseline vertical mode.","INVALID_ARGUMENT");
        Need(h!=TextHorizontalMode.TextAlign || p.TextHeight==null,"Aligned derives height from two anchors; use Fit for fixed-height fitting.","INVALID_ARGUMENT");
        Need(!Two(h) || p.WidthFactor==null,"Aligned/Fit derive width from two anchors.","INVALID_ARGUMENT");
        Need(!Two(h) || p.Rotation==null,"Aligned/Fit derive rotation from two anchors; rotate their anchors instead.","INVALID_ARGUMENT");
        // Without an explicit anchor, the current authoritative point is kept: Position for
        // baseline and two-anchor modes, AlignmentPoint otherwise.
        var anchor=p.AnchorWcs==null ? Anchor(v) : P(p.AnchorWcs);
        // Staying in a two-anchor mode can reuse the stored AlignmentPoint, but switching into one
        // needs an explicit second anchor.
        Point3d second; if(Two(h)) { Need(Two(v.H) || p.SecondAnchorWcs!=null,"Entering Aligned/Fit requires an explicit second_anchor_wcs.","INVALID_ARGUMENT");
            second=p.SecondAnchorWcs==null?v.Alignment:P(p.SecondAnchorWcs); Need(anchor.DistanceTo(second)>Tolerance.Global.EqualPoint,"The two TEXT anchors must be distinct.","INVALID_GEOMETRY"); }
        else { Need(p.SecondAnchorWcs==null,"second_anchor_wcs belongs only to Aligned/Fit.","INVALID_ARGUMENT"); second=anchor; }
        // Each anchor's offset from the current Position, dotted with the normal, must be within
        // tolerance. For example, with normal (0,0,1) and Position z=0, an anchor at z=0.5 is
        // rejected rather than projected.
        Need(Math.Abs((anchor-v.Position).DotProduct(v.Normal))<=Tolerance.Global.EqualPoint && Math.Abs((second-v.Position).DotProduct(v.Normal))<=Tolerance.Global.EqualPoint,"TEXT anchors must remain in its actual retained plane; no projection is performed.","INVALID_GEOMETRY");
        cancel();
        return v with{Style=style,Height=p.TextHeight??v.Height,Width=p.WidthFactor??v.Width,Rotation=p.Rotation??v.Rotation,Oblique=p.Oblique??v.Oblique,H=h,V=vert,Position=anchor,Alignment=second};
    }
    /// <summary>
    /// Modes are set before points, so the point written is the one the new mode treats as
    /// authoritative. AdjustAlignment then recomputes the dependent geometry for every mode except
    /// left/baseline.
    /// </summary>
    static void Assign(DBText text,Values target,Database db) {
        text.TextStyleId=target.Style; text.Height=target.Height; text.WidthFactor=target.Width; text.Rotation=target.Rotation; text.Oblique=target.Oblique;
        text.HorizontalMode=target.H; text.VerticalMode=target.V;
        if(Two(target.H)) { text.Position=target.Position; text.AlignmentPoint=target.Alignment; }
        else if(Baseline(target)) text.Position=target.Position; else text.AlignmentPoint=target.Alignment;
        if(!Baseline(target)) text.AdjustAlignment(db);
    }
    /// <summary>
    /// Validates every operation and builds all plans before any write, so one invalid operation
    /// stops the whole batch with nothing changed.
    /// </summary>
    static Plan[] Resolve(ModifyArguments args,DocumentState state,Transaction tr,Action cancel) {
        TextFormatValidation442.Batch(args.Operations); WriteSpace.Check(args);
        var db=state.Document.Database; var space=CadWriteSpace.Resolve(db,tr,args.TargetSpace); var plans=new List<Plan>();
        foreach(var e in args.Operations.Cast<SetTextFormat442>()) { cancel();
            // Each operation names exactly one handle, and the text must sit directly in the
            // requested write space.
            var id=CadStructureWriter.Find(db,Enumerable.Single(e.Handles)); var text=tr.GetObject(id,OpenMode.ForRead) as DBText;
            Need(text?.GetType()==typeof(DBText)&&text.OwnerId==space,"Select exact native TEXT in the requested active space.");
            var text0=(DBText)tr.GetObject(id,OpenMode.ForRead); var layer=(LayerTableRecord)tr.GetObject(text0.LayerId,OpenMode.ForRead);
            Need(!layer.IsLocked && !layer.IsDependent,"TEXT needs an unlocked local layer.","LAYER_UNAVAILABLE");
            var before=Capture(text0,tr,cancel); var warnings=new List<string>{}; var target=Desired(text0,before,e,tr,cancel,warnings);
            plans.Add(new(text0,e,before,target,[.. warnings]));
        }
        return [.. plans];
    }
    internal static bool Handles(ModifyArguments args) => args.Operations.Any(e => e is SetTextFormat442);
    /// <summary>
    /// Runs the full resolution only for its checks; the plans are discarded and nothing is
    /// written.
    /// </summary>
    internal static void Preflight(ModifyArguments args,DocumentState state,Transaction tr,Action? cancel)=>Resolve(args,state,tr,cancel??(()=>{}));
    internal static Result Execute(ModifyArguments args,DocumentState state,WriteJob job,ReadContext context) {
        // phase and mutationStarted feed the error report: once any text is upgraded for write, a
        // failure becomes an unknown outcome.
        Transaction? tr=null; Exception? pending=null; bool mutationStarted=false; string phase="preparation";
        try { tr=state.Document.Database.TransactionManager.StartTransaction(); var plans=Resolve(args,state,tr,job.CheckCancellation);
            var changes=new List<TextFormatChange442>(); var warnings=new List<string>{RollbackWarning}; foreach(var plan in plans) { phase="native_text_format"; job.CheckCancellation();
                plan.Source.UpgradeOpen(); mutationStarted=true; Assign(plan.Source,plan.Target,state.Document.Database); phase="native_text_readback";
                // The readback capture applies the same checks, and its token is returned as the
                // new text_token.
                var after=Capture(plan.Source,tr,job.CheckCancellation); var a=after.Values; var t=plan.Target;
                // Only Aligned derives height, so its height must merely be positive. Both
                // two-anchor modes only need a positive width, and their rotation is not compared.
                // Other rotations match modulo 2π: a target of 0 read back as 2π leaves
                // IEEERemainder at 0 and passes.
                bool fitted=t.H==TextHorizontalMode.TextAlign;
                Need(a.Style==t.Style && a.H==t.H && a.V==t.V && Near(a.Oblique,t.Oblique) && (fitted?a.Height>0:Near(a.Height,t.Height)) &&
                    (Two(t.H)?a.Width>0:Near(a.Width,t.Width)) && (Two(t.H)||Near(Math.IEEERemainder(a.Rotation-t.Rotation,Math.PI*2),0)) &&
                    Same(Anchor(a),t.Position) && (!Two(t.H)||Same(a.Alignment,t.Alignment)),"Native TEXT setters did not retain requested modes, size or authoritative anchors.","NATIVE_TEXT_FORMAT_MISMATCH");
                // The preserved JSON must match the pre-edit snapshot exactly, character for
                // character.
                Need(after.Preserved.GetRawText()==plan.Before.Preserved.GetRawText(),"Native formatting changed TEXT contents, appearance, owner or unrequested owned data.","NATIVE_TEXT_FORMAT_MISMATCH");
                var rowWarnings=plan.Warnings.ToList(); if(Two(t.H)) rowWarnings.Add("NATIVE_TEXT_FITTED: Native two-anchor fitting determines rotation/width and, for Aligned, height; actual values are returned.");
                var handle=new EntityRef(args.BridgeId,args.DocumentId,Id(plan.Source.ObjectId));
                // The second anchor is reported only for two-anchor modes; otherwise it is null.
                changes.Add(new(handle,after.Token,new EntityRef(args.BridgeId,args.DocumentId,Id(a.Style)),a.Height,a.Width,a.Rotation,a.Oblique,Name(a.H),Name(a.V),P(Anchor(a)),Two(a.H)?P(a.Alignment):null,rowWarnings.ToArray()));
                warnings.AddRange(rowWarnings); }
            var modified=new ModifiedEntities(args.OperationId,"committed",false,[.. changes.Select(c=>c.source_ref)],[],[],[],"not_guaranteed",
                null,null,null,null,null,null,null,null,null,null,
                null,null,null,null,null,null,null,null,null,null,
                null,null,null,null,null,null,null,null,null,null,
                [.. changes],null);
            var result=Result.Ok(job.OriginalRequestId,modified,context,[.. warnings]);
            // Runs after all native writes but before commit, so exceeding the budget reports an
            // unknown outcome rather than a commit.
            NativeCurveRead342.CheckSerializedBudget(result,PerRequestWatermarkBytes,job.CheckCancellation);
            // BeginCommit, Commit and RecordCommit run in this order, so CommittedResult is set
            // only after Commit returns.
            phase="native_commit"; job.BeginCommit(); tr.Commit(); job.RecordCommit(result); }
        catch(Exception e) { pending=e; }
        Exception? cleanupFailure=null; try { tr?.Dispose(); } catch(Exception e) { cleanupFailure=e; }
        // If native disposal fails after a successful commit, the committed result
        // remains complete and exactly once. Otherwise never infer rollback here.
        var committed=job.CommittedResult; if(committed!=null) { if(cleanupFailure!=null) committed=committed with{warnings=[.. committed.warnings,"POST_COMMIT_CLEANUP_FAILED: TEXT formatting committed; inspect current state before further changes."]}; job.RecordCommit(committed); return committed; }
        // Maps the held failure to a cause code: a domain error keeps its code, cancellation
        // becomes CANCELLED, anything else is a generic native failure.
        var code=pending is DomainException d?d.Error.code:pending is OperationCanceledException?"CANCELLED":"NATIVE_TEXT_FORMAT_FAILED";
        // A failure before any write with a clean dispose reports not_started. Otherwise the code
        // becomes WRITE_OUTCOME_UNKNOWN, and the original cause moves into the details.
        var outcomeUnknown=mutationStarted||cleanupFailure!=null;
        return job.Error(outcomeUnknown?"WRITE_OUTCOME_UNKNOWN":code,
            outcomeUnknown?"Native TEXT formatting started; inspect actual state and do not duplicate with a new operation_id.":pending?.Message??"TEXT formatting did not start.",
            outcomeUnknown?"unknown":"not_started",context,new{cause=code,failure_phase=phase,native_status=pending is Teigha.Runtime.Exception n?n.ErrorStatus.ToString():null}) with {warnings=[RollbackWarning]};
    }
    /// <summary>Formats an atomically drafted ordinary text.</summary>
    internal static void Create(DBText text,TextSpec spec,Database db) { var p=spec.Format442; if(p==null) return;
        // Only X and Y are taken, with Z forced to 0. A missing second anchor defaults to the
        // first, which the distinctness check below rejects for two-anchor modes.
        var a=new Point3d(spec.Position.X,spec.Position.Y,0); var second=p.SecondAnchor==null?a:new Point3d(p.SecondAnchor.X,p.SecondAnchor.Y,0);
        Need(!Two(H(p.HorizontalMode)) || a.DistanceTo(second)>Tolerance.Global.EqualPoint,"Two-anchor TEXT needs distinct anchors.","INVALID_GEOMETRY");
        Assign(text,new(text.TextStyleId,text.Height,p.WidthFactor,p.Rotation,p.Oblique,H(p.HorizontalMode),Vertical(p.VerticalMode),a,second,Vector3d.ZAxis),db); }
}
