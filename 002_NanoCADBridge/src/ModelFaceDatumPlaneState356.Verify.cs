using Multicad.Mc3D;
using NanoCAD.Contracts;

namespace NanoCADBridge
{
    internal static partial class ModelFaceDatumPlaneState356
    {
        /// <summary>
        /// The created plane must carry the requested name, a healthy face-angle definition bound to
        /// the exact selected face and lying edge with their captured geometry, and the requested
        /// dihedral; the part itself must be otherwise unchanged.
        /// </summary>
        internal static void VerifyCreated(ModelDatumPlaneState353.Part before, ModelDatumPlaneState353.Part after,
            ModelDatumPlaneState353.Snapshot datum, Source source, ModelFaceDatumPlaneCreate356 edit, Action cancel)
        {
            Need(datum.Read.name == edit.Name && datum.Plane.DefinitionType == WPLDefinitionType.AngleToFace &&
                datum.Read.status == "Ok" && !datum.Read.suppressed, "NATIVE_DATUM_MISMATCH",
                "The new native plane name, face-angle definition or health differs from the request.");
            var relation = datum.Read.source_relationship;
            Need(relation is not null && relation.source_body_id == Key(before.Body.ID) && relation.face_id == Key(source.Face) &&
                relation.edge_id == Key(source.Edge) && relation.source_token == source.Token, "DATUM_SOURCE_SCOPE_MISMATCH",
                "The new plane is not bound to the exact selected face, lying edge and captured source geometry.");
            var expected = Math.Acos(Math.Clamp(Math.Abs(Math.Cos(edit.NativeAngleRadians)), 0, 1));
            Need(double.IsFinite(relation!.unsigned_dihedral_radians) && Math.Abs(relation.unsigned_dihedral_radians - expected) <= 1e-6,
                "NATIVE_DATUM_MISMATCH", "The new plane's actual dihedral to the selected face differs from the requested angle.");
            ModelDatumPlaneState353.VerifyCreatedPart(before, after, datum, cancel);
        }
    }
}
