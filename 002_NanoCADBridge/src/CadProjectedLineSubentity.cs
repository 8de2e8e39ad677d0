/*
 * Confirms that one graphics marker on a view entity maps to exactly one edge of that view, and
 * returns that edge's line geometry. The marker is mapped to a subentity path and back to the same
 * marker, and the detached subentity must be a Line whose endpoints match the projected source and
 * target. Start and end object-snap references must then evaluate back onto those endpoints. Any
 * failed check returns an "unavailable" object naming the stage reached and a reason.
 */
using System.Globalization;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using McDatabaseServices = Multicad.DatabaseServices;

namespace NanoCADBridge;

internal static class CadProjectedLineSubentity
{
    internal static object Observe(DocumentState state, Entity view, int marker,
        Point3d source, Point3d target)
    {
        // Absolute tolerance of 1e-7 drawing units, applied to each distance.
        bool Near(Point3d a,Point3d b)=>a.DistanceTo(b)<=1e-7;
        string stage="active_view";
        try
        {
            // Only views in the current space are inspected, since the current editor view is used
            // below.
            if(view.OwnerId!=state.Document.Database.CurrentSpaceId)return Result("view_is_not_in_active_space");
            using var viewRecord=state.Document.Editor.GetCurrentView();
            if(viewRecord.PerspectiveEnabled)return Result("perspective_view");
            // Built from the current view's direction, target and twist, and passed with the pick
            // point to the marker lookup.
            var view2World=Matrix3d.WorldToPlane(viewRecord.ViewDirection)
                *Matrix3d.Displacement(Point3d.Origin-viewRecord.Target)
                *Matrix3d.Rotation(viewRecord.ViewTwist,viewRecord.ViewDirection,viewRecord.Target);
            stage="subentity_paths_at_graphics_marker";
            // The pick point is the segment midpoint: source (0,0,0) and target (2,0,0) give
            // (1,0,0).
            var paths=view.GetSubentityPathsAtGraphicsMarker(SubentityType.Edge,new IntPtr(marker),
                source+(target-source)*.5,view2World,Array.Empty<ObjectId>());
            // The count goes into the reason, for example edge_path_count_0 or edge_path_count_2.
            if(paths is null||paths.Length!=1)return Result("edge_path_count_"+
                (paths is null?0:paths.Length).ToString());
            var path=paths[0];
            if(path.IsNull||path.SubentId.Type!=SubentityType.Edge)return Result(
                "edge_path_does_not_identify_current_view");
            var pathObjects=path.GetObjectIds();
            if(pathObjects is not {Length:1}||pathObjects[0]!=view.ObjectId)
                return Result("edge_path_does_not_identify_current_view");
            stage="graphics_markers_at_subentity_path";
            var selected=view.GetGraphicsMarkersAtSubentityPathIntPtr(path);
            // The reverse lookup must give exactly one marker, equal to the one requested.
            if(selected is not {Count:1}||selected[0].ToInt64()!=marker)
                return Result("reverse_mapping_does_not_identify_selected_marker");
            stage="subentity_line";
            var subentity=view.GetSubentity(path);
            if(subentity==null)return Result("missing_subentity_geometry");
            var cursor=subentity.ObjectId;
            // Only a detached (null ObjectId), auto-deleting curve continues. Other subentities
            // have finalization suppressed and are left undisposed here.
            if(!cursor.IsNull||!subentity.AutoDelete)
            {
                GC.SuppressFinalize(subentity);
                return Result("subentity_is_not_an_owned_detached_curve");
            }
            // Disposes the detached subentity on every later return or exception.
            using var owned=subentity;
            if(subentity is not Line line)return Result("subentity_is_not_a_line");
            // Either orientation is accepted, so a line drawn from target to source still matches.
            if((!Near(source,line.StartPoint)||!Near(target,line.EndPoint))&&
                (!Near(target,line.StartPoint)||!Near(source,line.EndPoint)))
                return Result("native_subentity_endpoints_differ_from_projection");
            // Places an osnap reference of the given mode at the endpoint's curve parameter on the
            // same path, and checks it evaluates within tolerance.
            bool Resolves(ObjectSnapModes mode,Point3d endpoint)
            {
                using var point=new OsnapPointRef{IdPath=path,OsnapType=mode,Point=endpoint,
                    NearPointParam=line.GetParameterAtPoint(endpoint)};
                return Near(point.EvalPoint(),endpoint);
            }
            stage="osnap_point_reference";
            if(!Resolves(ObjectSnapModes.ModeStart,line.StartPoint)||
                !Resolves(ObjectSnapModes.ModeEnd,line.EndPoint))
                return Result("endpoint_reference_does_not_evaluate_on_selected_view");
            return new
            {
                status="observed",
                producing_view_runtime_handle=view.Handle.ToString(),
                graphics_marker=marker,source_kind="edge",
                subentity_index_ptr=path.SubentId.IndexPtr.ToInt64().ToString(
                    CultureInfo.InvariantCulture),
                start=new[]{line.StartPoint.X,line.StartPoint.Y,line.StartPoint.Z},
                end=new[]{line.EndPoint.X,line.EndPoint.Y,line.EndPoint.Z}
            };
        }
        catch(Exception error) when(error is Teigha.Runtime.Exception ||
            error is InvalidOperationException||error is ArgumentException||
            error is NotSupportedException||error is NotImplementedException)
        {
            // Native failures report their ErrorStatus name and the listed managed exceptions
            // report their type name. Other exceptions propagate.
            return Result(error is Teigha.Runtime.Exception native
                ?native.ErrorStatus.ToString():error.GetType().Name);
        }
        // Captures stage when called, so the reason is tied to the last step entered.
        object Result(string reason)=>new{status="unavailable",stage,reason};
    }
}
