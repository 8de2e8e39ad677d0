/*
 * Copies a native Ellipse's geometry into an EllipseGeometry and validates it. The caller's check
 * action runs around the native property reads. Length reuses that validated read and converts
 * distances at the start and end parameters into a length.
 */
using System;
using Teigha.DatabaseServices;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class CadEllipseReader
{
    internal static EllipseGeometry Read(Ellipse e, Action check)
    {
        double[] Point(Teigha.Geometry.Point3d p) => new[] { p.X, p.Y, p.Z };
        double[] Vector(Teigha.Geometry.Vector3d p) => new[] { p.X, p.Y, p.Z };
        // Subclasses of Ellipse are rejected; only the exact type passes.
        if (e.GetType() != typeof(Ellipse))
            throw new DomainException("UNSUPPORTED_ENTITY_TYPE", "Only exact native Ellipse geometry is supported.");
        check();
        var geometry = new EllipseGeometry(
            Point(e.Center), Vector(e.MajorAxis), Vector(e.MinorAxis), e.MajorRadius, e.MinorRadius, e.RadiusRatio,
            Vector(e.Normal), Point(e.StartPoint), Point(e.EndPoint), e.StartParam, e.EndParam, e.Closed);
        check();
        EllipseVerification.Verify(geometry);
        return geometry;
    }
    internal static double Length(Ellipse e, Action check)
    {
        var geometry = Read(e, check);
        // Measures at the parameters from the verified read, calling check after each native
        // query.
        var start = e.GetDistanceAtParameter(geometry.start_parameter); check();
        var end = e.GetDistanceAtParameter(geometry.end_parameter); check();
        return EllipseVerification.LengthFromDistances(start, end);
    }
}
