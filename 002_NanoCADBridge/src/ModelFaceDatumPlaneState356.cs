/*
 * Validates a datum-plane source made of one planar face and one straight edge of a solid body,
 * and reports how an existing angle-to-face work plane relates to that source. Select re-reads the
 * face and edge inventories, rejects stale tokens, resolves the requested ids to markers and hands
 * them to SourceGeometry. SourceGeometry checks topology and native plane/line geometry, then
 * hashes a JSON description of the source into a token. Relation reruns SourceGeometry on a work
 * plane's stored bindings and measures the unsigned angle between the normals, while MirrorScope
 * only checks that a face-angle datum keeps a source on the same body. Failed checks are raised
 * through Need.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Multicad;
using Multicad.Geometry;
using Multicad.Mc3D;
using McDb = Multicad.DatabaseServices;
using NanoCAD.Contracts;
using Teigha.DatabaseServices;

namespace NanoCADBridge
{
    internal static partial class ModelFaceDatumPlaneState356
    {
        /// <summary>
        /// The DoesNotReturnIf(false) attribute lets nullable analysis treat the checked condition
        /// as true after each call.
        /// </summary>
        private static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value,string code,string message)=>
            ModelDatumPlaneState353.Need(value,code,message);
        /// <summary>
        /// String form of an id, used in the JSON, in the token input and in the body comparison in
        /// MirrorScope.
        /// </summary>
        private static string Key(McObjectId id)=>id.ToString();
        private static double[] P(Point3d point)=>new[]{point.X,point.Y,point.Z};
        private static double[] V(Vector3d vector)=>new[]{vector.X,vector.Y,vector.Z};
        /// <summary>
        /// Zip truncates to the shorter array; every caller passes three-component arrays, and
        /// Dot(v,v) gives the squared length.
        /// </summary>
        private static double Dot(double[] a,double[] b)=>a.Zip(b).Sum(pair=>pair.First*pair.Second);
        private static double[] Sub(double[] a,double[] b)=>a.Zip(b).Select(pair=>pair.First-pair.Second).ToArray();
        /// <summary>
        /// FacePoint is the plane's own point and EdgePoint is the segment midpoint; Token is the
        /// hex SHA-256 of the serialized source description.
        /// </summary>
        internal sealed record Source(
            McObjectId Face,McObjectId Edge,Point3d FacePoint,Point3d EdgePoint,
            JsonElement FaceGeometry,JsonElement EdgeGeometry,double[] Normal,
            double[] Start,double[] End,string Token);
        internal static Source SourceGeometry(
            Mc3dSolid body,McObjectId face,McObjectId edge,Action cancel)
        {
            // Checks for cancellation before any native query is made.
            cancel();
            // Both ids must be subentities of this exact body, so a face or edge from another part
            // is rejected here.
            Need(!face.IsNull&&face.IsFace&&face.ParentId==body.ID&&
                !edge.IsNull&&edge.IsEdge&&edge.ParentId==body.ID,
                "DATUM_SOURCE_SCOPE_MISMATCH","Use real face/edge references of this selected part.");
            // The edge must be among the edges linked to the face, so an edge that does not border
            // the face fails even if it is coplanar.
            var linked=Service.GetLinkedFEVsToObject(face,EntityGeomType.Edge);
            Need(linked!=null&&linked.Contains(edge),"DATUM_SOURCE_SCOPE_MISMATCH",
                "The straight datum edge must actually lie on the selected native planar face.");
            ModelInventoryBudget.Ids(linked,cancel);
            // Native geometry objects are disposed when the method returns, after the token has
            // been computed.
            using var faceGeometry=Service.GetFEVGeometry(
                face,FEVGeometryQueryMode.RequireNativeSurfaceAndNativeBoundedCurveTopology);
            using var line=Service.GetFEVGeometry(
                edge,FEVGeometryQueryMode.RequireNativeSurfaceAndNativeBoundedCurveTopology);
            Need(faceGeometry!=null&&faceGeometry.GeometryType==EntityGeometryType.Plane&&
                line!=null&&line.GeometryType==EntityGeometryType.LineSeg,
                "UNSUPPORTED_FACE_TYPE","The source definition requires a native planar face and straight line edge.");
            using var plane=faceGeometry.Plane;using var segment=line.LineSeg;
            Need(plane!=null&&segment!=null,"DATUM_SOURCE_GEOMETRY_UNAVAILABLE",
                "Actual native face/line geometry is unavailable.");
            var point=P(plane.PointOnPlane);var normal=V(plane.Normal);
            var start=P(segment.StartPoint);var end=P(segment.EndPoint);
            var mid=segment.MidPoint;var length=segment.Length;
            // Unit-normal test uses squared length: a normal of (0,0,1.0000001) gives about
            // 1.0000002, off by 2e-7 > 1e-8, and is rejected; length > 1e-9 rejects zero-length
            // edges.
            Need(point.Concat(normal).Concat(start).Concat(end).All(double.IsFinite)&&
                double.IsFinite(length)&&length>1e-9&&
                Math.Abs(Dot(normal,normal)-1.0)<1e-8,
                "INVALID_GEOMETRY","Actual datum source geometry is nonfinite, degenerate or has no unit plane normal.");
            // Signed distance of each endpoint from the plane along the unit normal; with origin
            // (0,0,0), normal (0,0,1) and start (5,0,2e-7), the distance 2e-7 exceeds 1e-7 and
            // fails.
            Need(Math.Abs(Dot(Sub(start,point),normal))<=1e-7&&
                Math.Abs(Dot(Sub(end,point),normal))<=1e-7,
                "INVALID_GEOMETRY","The native edge does not lie in its selected face plane.");
            var surface=Wire.Element(new{origin=point,normal});
            var boundary=Wire.Element(new{start,end,length});
            // Ids and geometry all feed the hash, so any change to body, document, face, edge or
            // coordinates changes the token.
            var sourceValue=Wire.Element(new{
                body_id=Key(body.ID),document_id=Key(body.DbEntity.Document.ID),
                face_id=Key(face),edge_id=Key(edge),
                face_geometry=surface,edge_geometry=boundary
            });
            new ModelInventoryBudget(cancel).Add(sourceValue);
            // Convert.ToHexString yields 64 uppercase hex characters for the 32-byte digest.
            var token=Convert.ToHexString(SHA256.HashData(
                JsonSerializer.SerializeToUtf8Bytes(sourceValue,Wire.Json)));
            return new Source(face,edge,plane.PointOnPlane,mid,surface,boundary,normal,start,end,token);
        }
        internal static Source Select(
            ModelDatumPlaneState353.Part part,ModelFaceDatumPlaneCreate356 edit,
            DocumentState state,string bridge,Action cancel)
        {
            // Cancellation flows through the cancel action, not a token. The face read is handled
            // as JSON and the edge read as a typed object.
            var faceReadValue=Wire.Element(ModelFaceReader.Capture(
                part.Representation,state,bridge,CancellationToken.None,cancel));
            var edgeRead=ModelEdgeReader.Capture(
                part.Representation,state,bridge,CancellationToken.None,cancel);
            // Exact ordinal token match, so inventories read before any topology change are
            // refused.
            Need(faceReadValue.GetProperty("face_token").GetString()==edit.FaceToken&&
                edgeRead.edge_token==edit.EdgeToken,"STALE_TOPOLOGY",
                "Refresh both actual native face and edge inventories before defining the datum.");
            // Ids match case-insensitively, and exactly one match is required, so duplicates fail
            // the same way as absence.
            var faces=faceReadValue.GetProperty("faces").EnumerateArray().Where(value=>
                value.GetProperty("model_face_id").GetString()!.Equals(
                edit.FaceId,StringComparison.OrdinalIgnoreCase)).ToArray();
            var edges=edgeRead.edges.Where(value=>value.model_edge_id.Equals(
                edit.EdgeId,StringComparison.OrdinalIgnoreCase)).ToArray();
            Need(faces.Length==1&&edges.Length==1,"SUBENTITY_NOT_FOUND",
                "The requested face/edge is absent from this current part.");
            // long.Parse with invariant culture throws on a non-numeric marker; the marker is
            // rebuilt into an id under this body.
            var face=McObjectId.FromGsMarker(part.Body.ID,long.Parse(
                faces[0].GetProperty("marker").GetString()!,CultureInfo.InvariantCulture));
            var edge=McObjectId.FromGsMarker(part.Body.ID,long.Parse(
                edges[0].marker,CultureInfo.InvariantCulture));
            return SourceGeometry(part.Body,face,edge,cancel);
        }
        internal static ModelFaceDatumPlaneRelationRead356 Relation(
            WorkPlane plane,Mc3dSolid body,Action cancel)
        {
            // Other definition types have no face-angle relation and yield null, not an error.
            if(plane.DefinitionType!=WPLDefinitionType.AngleToFace)return null;
            cancel();
            var bindings=plane.GetDefinitionParams();
            Need(bindings!=null,"DATUM_DEFINITION_UNAVAILABLE",
                "Actual native face-angle definition bindings are unavailable.");
            var values=bindings.ToArray();
            // Bindings that are not exactly three, with a face first and an edge second on this
            // body, yield null; the third binding is not inspected.
            if(values.Length!=3||values[0]==null||values[1]==null||
                !values[0].ID.IsFace||!values[1].ID.IsEdge||
                values[0].ID.ParentId!=body.ID||values[1].ID.ParentId!=body.ID)
                return null;
            // Reruns every source check, so a changed or degenerate source throws here.
            var source=SourceGeometry(body,values[0].ID,values[1].ID,cancel);
            using var current=plane.Position;
            Need(current!=null,"DATUM_DEFINITION_UNAVAILABLE",
                "Actual native face-angle plane is unavailable.");
            var normal=V(plane.Normal);var origin=P(current.Origin);
            Need(normal.Concat(origin).All(double.IsFinite)&&
                Math.Abs(Dot(normal,normal)-1.0)<1e-8,
                "INVALID_GEOMETRY","Actual native datum has no finite unit normal.");
            // The datum plane must still contain both endpoints of its defining edge, within the
            // same 1e-7 tolerance.
            Need(Math.Abs(Dot(Sub(source.Start,origin),normal))<=1e-7&&
                Math.Abs(Dot(Sub(source.End,origin),normal))<=1e-7,
                "NATIVE_DATUM_MISMATCH","The associated datum no longer contains its actual defining edge.");
            // Abs makes the angle unsigned, within [0, π/2], and the clamp keeps Acos defined: a
            // rounded dot of 1.0000000002 becomes 1, giving 0, and perpendicular normals give dot
            // 0 and π/2.
            var dot=Math.Clamp(Math.Abs(Dot(normal,source.Normal)),0.0,1.0);
            // A nonfinite ParamVal is reported as null.
            var angle=Math.Acos(dot);var parameter=plane.ParamVal;
            return new ModelFaceDatumPlaneRelationRead356(
                "face_angle",Key(body.ID),Key(source.Face),Key(source.Edge),
                source.FaceGeometry,source.EdgeGeometry,source.Token,angle,
                double.IsFinite(parameter)?parameter:null,
                "native_signed_input_radians_follow_source_frame; current_ParamVal_may_be_rebased; actual_oriented_plane_and_unsigned_dihedral_observed; no_WCS_rotation_or_durable_generated_edge_identity_claim");
        }

        internal static void MirrorScope(ModelDatumPlaneState353.Snapshot datum,Mc3dSolid body)
        {
            if(datum.Plane.DefinitionType!=WPLDefinitionType.AngleToFace)return;
            var bindings=datum.Plane.GetDefinitionParams();
            Need(bindings!=null,"DATUM_DEFINITION_UNAVAILABLE",
                "Actual linked datum definition is unavailable.");
            var values=bindings.ToArray();
            // With no bindings or a null first binding, there is nothing to check.
            if(values.Length==0||values[0]==null)return;
            // Only a face-first binding is checked, and it must come with a recorded source
            // relationship whose body key equals this body's.
            if(values[0].ID.IsFace)
                Need(datum.Read.source_relationship!=null&&datum.Read.source_relationship.source_body_id==Key(body.ID),
                    "DATUM_SOURCE_SCOPE_MISMATCH",
                    "A face-angle mirror datum must retain observable face/lying-edge sources of this same part; foreign sources are not reassigned.");
        }
    }
}
