// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// Saving and opening drawings in the stand-in's own plain file format (JSON text holding every
// field of the database and its objects; no real DWG), a full copy of a drawing, and DXF export
// of the entities it holds.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using Teigha.Geometry;

namespace Teigha.DatabaseServices
{
    public partial class Database
    {
        const string FileFormat = "nanocad-standin-drawing";

        public void SaveAs(string fileName, DwgVersion version) => SaveAs(fileName, true, version, null);

        /// <summary>Writes the drawing in the stand-in's file format; the database takes the file name.</summary>
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, SecurityParameters security)
        {
            // This stub ignores version, bBakAndRename and security and always writes the same
            // JSON text, whereas nanoCAD writes a DWG file in the requested DwgVersion.
            BeginSave?.Invoke(this, EventArgs.Empty);
            var path = System.IO.Path.GetFullPath(fileName);
            var text = new JsonObject { ["format"] = FileFormat, ["version"] = 1, ["path"] = path, ["database"] = DrawingFile.Write(this) }.ToJsonString();
            var temporary = path + ".tmp";
            System.IO.File.WriteAllText(temporary, text);
            System.IO.File.Move(temporary, path, true);
            Filename = path;
            SaveComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// closeInput is dropped in this stub; the call goes on as the four-argument overload with
        /// the same mode.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password, bool closeInput) => ReadDwgFile(fileName, mode, allowCPConversion, password);

        /// <summary>
        /// The share argument is ignored in this stub: the mode passed on is always
        /// OpenForReadAndAllShare, whatever sharing the caller asked for.
        /// </summary>
        public void ReadDwgFile(string fileName, System.IO.FileShare share, bool allowCPConversion, string password) => ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, allowCPConversion, password);

        /// <summary>Reads a drawing saved by SaveAs into this (empty) database.</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            // mode, allowCPConversion and password have no effect in this stub. A real DWG file
            // fails the format check and throws FilerError, whereas nanoCAD reads DWG files.
            var path = System.IO.Path.GetFullPath(fileName);
            Read(path);
            Filename = path;
        }

        /// <summary>Reads a drawing from an open file stream (given by its pointer); the drawing takes the name it was saved under.</summary>
        public void ReadDwgFile(IntPtr drawingStream, bool allowCPConversion, string password)
        {
            var stream = Teigha.Runtime.FileStreamBuf.At(drawingStream) ?? throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.InvalidInput, "Not an open drawing stream.");
            var path = System.IO.Path.GetFullPath(stream.Path);
            Filename = (string)Read(path)["path"] ?? path;
        }

        JsonNode Read(string path)
        {
            if (!System.IO.File.Exists(path)) throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.FileNotFound, "File not found: " + path);
            JsonNode root;
            try { root = JsonNode.Parse(System.IO.File.ReadAllText(path)); }
            catch (System.Text.Json.JsonException) { throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.FilerError, "Not a drawing of this host: " + path); }
            if ((string)root?["format"] != FileFormat) throw new Teigha.Runtime.Exception(Teigha.Runtime.ErrorStatus.FilerError, "Not a drawing of this host: " + path);
            DrawingFile.Read(this, root["database"].AsObject());
            return root;
        }

        /// <summary>A full copy of the drawing as a new database (not named).</summary>
        public Database Wblock()
        {
            var copy = new Database(false, true);
            DrawingFile.Read(copy, DrawingFile.Write(this));
            copy.Filename = "";
            return copy;
        }

        /// <summary>Writes plain DXF text: the layers and the entities of model space.</summary>
        public void DxfOut(string fileName, int precision, DwgVersion version)
        {
            // The version argument is ignored in this stub: the header always names AC1032,
            // whereas nanoCAD writes the DXF release that the given DwgVersion asks for.
            var dxf = new DxfWriter(Math.Clamp(precision, 0, 16));
            dxf.Pair(0, "SECTION"); dxf.Pair(2, "HEADER"); dxf.Pair(9, "$ACADVER"); dxf.Pair(1, "AC1032");
            dxf.Pair(9, "$INSUNITS"); dxf.Pair(70, ((int)Insunits).ToString(CultureInfo.InvariantCulture)); dxf.Pair(0, "ENDSEC");
            dxf.Pair(0, "SECTION"); dxf.Pair(2, "TABLES"); dxf.Pair(0, "TABLE"); dxf.Pair(2, "LAYER");
            foreach (var layer in objs.Values.OfType<LayerTableRecord>().Where(l => !l.IsErased)) { dxf.Pair(0, "LAYER"); dxf.Pair(2, layer.Name); dxf.Pair(70, "0"); dxf.Pair(62, layer.Color.ColorIndex.ToString(CultureInfo.InvariantCulture)); }
            dxf.Pair(0, "ENDTAB"); dxf.Pair(0, "ENDSEC");
            dxf.Pair(0, "SECTION"); dxf.Pair(2, "ENTITIES");
            foreach (var entity in objs.Values.OfType<Entity>().Where(e => !e.IsErased && e.owner == ms)) dxf.Entity(entity);
            dxf.Pair(0, "ENDSEC"); dxf.Pair(0, "EOF");
            System.IO.File.WriteAllText(fileName, dxf.ToString());
        }
    }

    /// <summary>DXF group-code pairs for the plain entity kinds.</summary>
    sealed class DxfWriter
    {
        readonly System.Text.StringBuilder _text = new();
        readonly string _format;
        public DxfWriter(int precision) { _format = "0." + new string('#', Math.Max(1, precision)); }
        public void Pair(int code, string value) => _text.Append(code.ToString(CultureInfo.InvariantCulture)).Append('\n').Append(value).Append('\n');
        void Number(int code, double value) => Pair(code, value.ToString(_format, CultureInfo.InvariantCulture));
        void Point(int code, Point3d p) { Number(code, p.X); Number(code + 10, p.Y); Number(code + 20, p.Z); }

        public void Entity(Entity entity)
        {
            string kind = entity.GetRXClass().DxfName;
            Pair(0, kind); Pair(5, entity.Handle.ToString()); Pair(8, entity.Layer);
            switch (entity)
            {
                case Line line: Point(10, line.StartPoint); Point(11, line.EndPoint); break;
                case Arc arc: Point(10, arc.Center); Number(40, arc.Radius); Number(50, arc.StartAngle * 180 / Math.PI); Number(51, arc.EndAngle * 180 / Math.PI); break;
                case Circle circle: Point(10, circle.Center); Number(40, circle.Radius); break;
                case Polyline polyline:
                    Pair(90, polyline.NumberOfVertices.ToString(CultureInfo.InvariantCulture)); Pair(70, polyline.Closed ? "1" : "0");
                    for (int i = 0; i < polyline.NumberOfVertices; i++)
                    {
                        var p = polyline.GetPoint2dAt(i); Number(10, p.X); Number(20, p.Y);
                        if (polyline.GetBulgeAt(i) != 0) Number(42, polyline.GetBulgeAt(i));
                    }
                    break;
                case DBPoint point: Point(10, point.Position); break;
                case DBText text: Point(10, text.Position); Number(40, text.Height); Pair(1, text.TextString); break;
                case MText mtext: Point(10, mtext.Location); Number(40, mtext.TextHeight); Pair(1, mtext.Contents); break;
                default:
                    try { var e = entity.GeometricExtents; Point(10, e.MinPoint); Point(11, e.MaxPoint); } catch (System.Exception) { }
                    break;
            }
        }

        public override string ToString() => _text.ToString();
    }

    /// <summary>
    /// The file format: every instance field of the database and of the objects it reaches, by
    /// declaring type and name; objects are numbered so shared and cyclic references come back as
    /// they were. Hash-based collections are rebuilt by adding their items.
    /// </summary>
    static class DrawingFile
    {
        static readonly StringComparer[] Comparers = { StringComparer.Ordinal, StringComparer.OrdinalIgnoreCase, StringComparer.InvariantCulture, StringComparer.InvariantCultureIgnoreCase };
        static readonly string[] ComparerNames = { "Ordinal", "OrdinalIgnoreCase", "InvariantCulture", "InvariantCultureIgnoreCase" };

        static IEnumerable<FieldInfo> Fields(Type type) => Snap.Fields(type).Where(f => f.FieldType != typeof(TransactionManager) && !f.IsNotSerialized);

        static string TypeName(Type type) => type.Assembly == typeof(object).Assembly ? type.FullName : type.FullName + ", " + type.Assembly.GetName().Name;

        static Type Resolve(string name) => Type.GetType(name, true);

        static bool IsScalar(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid) || t == typeof(TimeSpan) || t == typeof(DateTimeOffset);

        static Type GenericBase(Type type, Type definition)
        {
            for (var t = type; t != null; t = t.BaseType) if (t.IsGenericType && t.GetGenericTypeDefinition() == definition) return t;
            return null;
        }

        internal static JsonObject Write(Database db)
        {
            var ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance) { [db] = 0 };
            return Body(db, db.GetType(), ids);
        }

        internal static void Read(Database db, JsonObject body)
        {
            var objects = new Dictionary<int, object> { [0] = db };
            var fields = body["f"].AsObject();
            foreach (var field in Fields(db.GetType()))
                if (fields.TryGetPropertyValue(Key(field), out var node))
                    field.SetValue(db, Decode(node, field.FieldType, objects));
            foreach (var o in db.objs.Values) o.writeEnabled = false;
        }

        static string Key(FieldInfo field) => field.DeclaringType!.Name + "." + field.Name;

        static JsonObject Body(object value, Type type, Dictionary<object, int> ids)
        {
            var fields = new JsonObject();
            foreach (var field in Fields(type)) fields[Key(field)] = Encode(field.GetValue(value), field.FieldType, ids);
            return new JsonObject { ["f"] = fields };
        }

        static JsonNode Encode(object value, Type declared, Dictionary<object, int> ids)
        {
            if (value == null || value is Delegate || value is IntPtr || value is UIntPtr) return null;
            var type = value.GetType();
            if (type != declared && !(declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(Nullable<>)))
                return new JsonObject { ["$t"] = TypeName(type), ["v"] = Encode(value, type, ids) };
            if (value is string text) return JsonValue.Create(text);
            if (type.IsEnum) return JsonValue.Create(Convert.ToString(Convert.ChangeType(value, Enum.GetUnderlyingType(type)), CultureInfo.InvariantCulture));
            if (value is double d) return JsonValue.Create(d.ToString("R", CultureInfo.InvariantCulture));
            if (value is float f) return JsonValue.Create(f.ToString("R", CultureInfo.InvariantCulture));
            if (value is DateTime time) return JsonValue.Create(time.ToString("O", CultureInfo.InvariantCulture));
            if (value is DateTimeOffset offset) return JsonValue.Create(offset.ToString("O", CultureInfo.InvariantCulture));
            if (IsScalar(type)) return JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (value is Type t) return JsonValue.Create(TypeName(t));
            if (type.IsValueType) return Body(value, type, ids);
            if (ids.TryGetValue(value, out var seen)) return new JsonObject { ["$ref"] = seen };
            int id = ids.Count;
            ids[value] = id;
            JsonObject node;
            if (value is Array array)
            {
                var items = new JsonArray();
                foreach (var item in array) items.Add(Encode(item, type.GetElementType()!, ids));
                node = new JsonObject { ["items"] = items };
            }
            else if (GenericBase(type, typeof(Dictionary<,>)) is { } dictionaryType)
            {
                var args = dictionaryType.GetGenericArguments();
                var items = new JsonArray();
                foreach (DictionaryEntry entry in (IDictionary)value) items.Add(new JsonArray(Encode(entry.Key, args[0], ids), Encode(entry.Value, args[1], ids)));
                node = new JsonObject { ["cmp"] = Comparer(dictionaryType.GetProperty("Comparer")!.GetValue(value)), ["items"] = items };
            }
            else if (GenericBase(type, typeof(HashSet<>)) is { } setType)
            {
                var items = new JsonArray();
                foreach (var item in (IEnumerable)value) items.Add(Encode(item, setType.GetGenericArguments()[0], ids));
                node = new JsonObject { ["cmp"] = Comparer(setType.GetProperty("Comparer")!.GetValue(value)), ["items"] = items };
            }
            else if (GenericBase(type, typeof(List<>)) is { } listType)
            {
                var items = new JsonArray();
                foreach (var item in (IEnumerable)value) items.Add(Encode(item, listType.GetGenericArguments()[0], ids));
                node = new JsonObject { ["items"] = items };
            }
            else node = Body(value, type, ids);
            node["$id"] = id;
            return node;
        }

        static JsonNode Comparer(object comparer)
        {
            for (int i = 0; i < Comparers.Length; i++) if (Comparers[i].Equals(comparer)) return ComparerNames[i];
            return null;
        }

        static object MakeComparer(JsonNode node, Type element)
        {
            var name = (string)node;
            int i = Array.IndexOf(ComparerNames, name);
            return i >= 0 && element == typeof(string) ? Comparers[i] : null;
        }

        static object Decode(JsonNode node, Type declared, Dictionary<int, object> objects)
        {
            if (node == null) return declared.IsValueType && Nullable.GetUnderlyingType(declared) == null ? Activator.CreateInstance(declared) : null;
            if (node is JsonObject tagged && tagged.ContainsKey("$t")) return Decode(tagged["v"], Resolve((string)tagged["$t"]), objects);
            var type = Nullable.GetUnderlyingType(declared) ?? declared;
            if (node is JsonValue)
            {
                var text = (string)node;
                if (type == typeof(string)) return text;
                if (type.IsEnum) return Enum.ToObject(type, Convert.ChangeType(text, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
                if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(Guid)) return Guid.Parse(text);
                if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                if (type == typeof(Type)) return Resolve(text);
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            var body = node.AsObject();
            if (body.ContainsKey("$ref")) return objects[(int)body["$ref"]];
            if (type.IsArray)
            {
                var items = body["items"].AsArray();
                var array = Array.CreateInstance(type.GetElementType()!, items.Count);
                objects[(int)body["$id"]] = array;
                for (int i = 0; i < items.Count; i++) array.SetValue(Decode(items[i], type.GetElementType()!, objects), i);
                return array;
            }
            if (GenericBase(type, typeof(Dictionary<,>)) is { } dictionaryType)
            {
                var args = dictionaryType.GetGenericArguments();
                var comparer = MakeComparer(body["cmp"], args[0]);
                var dictionary = (IDictionary)(comparer != null && type == dictionaryType ? Activator.CreateInstance(type, comparer) : Activator.CreateInstance(type));
                objects[(int)body["$id"]] = dictionary;
                foreach (var pair in body["items"].AsArray()) dictionary[Decode(pair[0], args[0], objects)] = Decode(pair[1], args[1], objects);
                return dictionary;
            }
            if (GenericBase(type, typeof(HashSet<>)) is { } setType)
            {
                var element = setType.GetGenericArguments()[0];
                var comparer = MakeComparer(body["cmp"], element);
                var set = comparer != null && type == setType ? Activator.CreateInstance(type, comparer) : Activator.CreateInstance(type);
                objects[(int)body["$id"]] = set;
                var add = type.GetMethod("Add", new[] { element })!;
                foreach (var item in body["items"].AsArray()) add.Invoke(set, new[] { Decode(item, element, objects) });
                return set;
            }
            if (GenericBase(type, typeof(List<>)) is { } listType)
            {
                var list = (IList)Activator.CreateInstance(type);
                objects[(int)body["$id"]] = list;
                foreach (var item in body["items"].AsArray()) list.Add(Decode(item, listType.GetGenericArguments()[0], objects));
                return list;
            }
            var value = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType) objects[(int)body["$id"]] = value;
            var fields = body["f"].AsObject();
            foreach (var field in Fields(type))
                if (fields.TryGetPropertyValue(Key(field), out var item))
                    field.SetValue(value, Decode(item, field.FieldType, objects));
            return value;
        }
    }
}
