/*
 * Builds a validated LinetypeProperties snapshot from a linetype table record: its dash elements,
 * description, pattern flags and whether it has extension data. Read accepts only records owned by
 * the active database's linetype table and takes identity from the record's own ObjectId.
 * ReadDetached accepts only records with a null ObjectId and uses the caller's context as
 * identity. Both then run ReadCore, which resolves each dash's shape style through Style. Each
 * property read is wrapped so the caller's check callback runs before and after it.
 */
using System;
using System.Collections.Generic;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Teigha.Runtime;
using NanoCAD.Contracts;

namespace NanoCADBridge;

internal static class LinetypeMetadataReader
{
public static LinetypeProperties Read(LinetypeTableRecord source, Transaction tr, Database db,
Func<ObjectId, EntityRef> reference, Action check, Action countDependency)
{
// The exact type comparison rejects subclasses, and the owner must be the database's linetype
// table.
if (source.GetType() != typeof(LinetypeTableRecord) || Get(() => source.OwnerId) != Get(() => db.LinetypeTableId))
throw new DomainException("OBJECT_READ_FAILED", "Expected an exact linetype in the active database table.");
EntityRef identity = Get(() => reference(source.ObjectId));
return ReadCore(source, identity, tr, db, reference, check, countDependency);

// Running check on both sides of each getter lets the caller stop the read between API calls.
T Get<T>(Func<T> getter)
{
check();
T value = getter();
check();
return value;
}
}
public static LinetypeProperties ReadDetached(LinetypeTableRecord source, EntityRef context,
Transaction tr, Database db, Func<ObjectId, EntityRef> reference, Action check, Action countDependency)
{
check();
if (source.GetType() != typeof(LinetypeTableRecord) || !source.ObjectId.IsNull)
throw new DomainException("OBJECT_READ_FAILED", "Expected an exact detached linetype preview.");
check();
return ReadCore(source, context, tr, db, reference, check, countDependency);
}
private static LinetypeProperties ReadCore(LinetypeTableRecord source, EntityRef identity,
Transaction tr, Database db, Func<ObjectId, EntityRef> reference, Action check, Action countDependency)
{
int count = LinetypeMetadata.Count(Get(() => source.NumDashes));
List<LinetypeElement> parsed = new();
// The budget grows with each parsed element; the finished properties are checked again against the
// same limit.
SerializedCapacity357 budget = new(8_388_608L, check);
for (int index = 0; index < count; index++)
{
double length = Get(() => source.DashLengthAt(index));
string text = LinetypeMetadata.Text(Get(() => source.TextAt(index)), 4_096);
int shapeNumber = Get(() => source.ShapeNumberAt(index));
LinetypeStyleReference style = Style(Get(() => source.ShapeStyleAt(index)), tr, db, reference, check, countDependency);
Vector2d offset = Get(() => source.ShapeOffsetAt(index));
LinetypeElement element = new(index, length, text, shapeNumber, style,
new[] { offset.X, offset.Y }, Get(() => source.ShapeRotationAt(index)),
Get(() => source.ShapeScaleAt(index)), Get(() => source.ShapeIsUcsOrientedAt(index)));
budget.Add(element);
parsed.Add(element);
}
check();
bool extendedData;
using (ResultBuffer buffer = source.XData)
{
check();
// A null XData buffer counts as no extended data; otherwise the flag is whatever HasAny reports
// for its enumerator.
extendedData = buffer is not null && DimensionMetadataEnumeration.HasAny(buffer.GetEnumerator(), check);
}
// Only whether an extension dictionary exists is recorded, not its contents.
ObjectId extension = Get(() => source.ExtensionDictionary);
LinetypeProperties raw = new(Get(() => source.IsDependent), LinetypeMetadata.Text(Get(() => source.AsciiDescription), 16_384),
Get(() => source.PatternLength), count, Get(() => source.IsScaledToFit), parsed.ToArray(),
Get(() => !extension.IsNull), Get(() => source.HasFields), extendedData);
LinetypeProperties properties = LinetypeMetadata.Validate(identity, raw);
check();
SerializedCapacity357.Check(properties, 8_388_608L, check);
return properties;

T Get<T>(Func<T> getter)
{
check();
T value = getter();
check();
return value;
}
}
private static LinetypeStyleReference Style(ObjectId id, Transaction tr, Database db,
Func<ObjectId, EntityRef> reference, Action check, Action countDependency)
{
LinetypeStyleReference Unavailable(string reason) => new("text_style", "unavailable", null, null, reason);
// Checks run in order (null, invalid, erased), and countDependency is called only for ids that
// pass all three, just before the object is opened.
if (Get(() => id.IsNull)) return new("text_style", "null", null, null, null);
if (!Get(() => id.IsValid)) return Unavailable("invalid_id");
if (Get(() => id.IsErased)) return Unavailable("erased");
try
{
countDependency();
DBObject target = Get(() => tr.GetObject(id, OpenMode.ForRead));
// An exact TextStyleTableRecord type is required, so subclasses become wrong_type.
if (target is not TextStyleTableRecord style || target.GetType() != typeof(TextStyleTableRecord))
return Unavailable("wrong_type");
if (Get(() => target.OwnerId) != Get(() => db.TextStyleTableId))
return Unavailable("wrong_owner");
return new("text_style", "resolved", Get(() => reference(id)), LinetypeMetadata.Text(Get(() => style.Name), 16_384), null);
}
catch (Teigha.Runtime.Exception)
{
check();
return Unavailable("read_failed");
}

T Get<T>(Func<T> getter)
{
check();
T value = getter();
check();
return value;
}
}
}
