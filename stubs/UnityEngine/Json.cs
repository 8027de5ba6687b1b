// Stand-in for the Unity engine: JsonUtility (Unity serializer rules: public / [SerializeField] fields of [Serializable] types).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsArray || IsList(t))
                throw new ArgumentException("JsonUtility.ToJson does not support engine types or arrays/lists at the top level.");
            var sb = new StringBuilder();
            WriteObject(sb, obj, t, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type) && (typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Object)))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Create(type);
            Populate(json, ref target, type);
            return target;
        }

        private static void Populate(string json, ref object target, Type type)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadInto(doc.RootElement, ref target, type, 0);
            }
        }

        // ---------------- rules ----------------
        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        private static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        private static bool IsUnityStruct(Type t) => t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) || t == typeof(Quaternion)
            || t == typeof(Color) || t == typeof(Color32) || t == typeof(Rect) || t == typeof(Vector2Int) || t == typeof(Vector3Int) || t == typeof(LayerMask)
            || t == typeof(Bounds) || t == typeof(Matrix4x4) || t == typeof(RectInt);
        private static bool IsSerializableType(Type t, bool allowCollection = true)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (IsUnityStruct(t)) return true;
            if (allowCollection && (t.IsArray && t.GetArrayRank() == 1 || IsList(t)))
            {
                Type e = ElementType(t);
                return IsSerializableType(e, false);
            }
            if (t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(Nullable<>))) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        private static FieldInfo[] Fields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var cached)) return cached;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject)
                    && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
                        // Every auto-property backing field is skipped here, even one marked
                        // [field: SerializeField], which Unity's serializer does include under its
                        // backing-field name.
                        if (f.Name.Contains("k__BackingField")) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                        if (!IsSerializableType(f.FieldType)) continue;
                        list.Add(f);
                    }
                cached = list.ToArray();
                s_Fields[type] = cached;
                return cached;
            }
        }

        private static object Create(Type type)
        {
            if (type == typeof(string)) return "";
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (typeof(Object).IsAssignableFrom(type)) return null;
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type); }
        }

        // ---------------- writing ----------------
        private static void NewLine(StringBuilder sb, bool pretty, int indent)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', indent * 4);
        }
        private static void WriteObject(StringBuilder sb, object obj, Type type, bool pretty, int depth)
        {
            if (obj is ISerializationCallbackReceiver r) r.OnBeforeSerialize();
            sb.Append('{');
            var fields = Fields(type);
            bool first = true;
            foreach (var f in fields)
            {
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) NewLine(sb, pretty, depth);
            sb.Append('}');
        }
        private static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) { WriteString(sb, (string)value ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { WriteFloat(sb, (float)value); return; }
            if (type == typeof(double)) { WriteDouble(sb, (double)value); return; }
            if (type == typeof(char)) { sb.Append(((int)(char)value).ToString(CultureInfo.InvariantCulture)); return; }
            if (type.IsPrimitive) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (type == typeof(Rect))
            {
                var rc = (Rect)value;
                sb.Append('{'); WriteString(sb, "x"); sb.Append(':'); WriteFloat(sb, rc.x); sb.Append(','); WriteString(sb, "y"); sb.Append(':'); WriteFloat(sb, rc.y);
                sb.Append(','); WriteString(sb, "width"); sb.Append(':'); WriteFloat(sb, rc.width); sb.Append(','); WriteString(sb, "height"); sb.Append(':'); WriteFloat(sb, rc.height); sb.Append('}');
                return;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var uo = value as Object;
                sb.Append("{\"instanceID\":").Append(uo ? uo.GetInstanceID() : 0).Append('}');
                return;
            }
            if (type.IsArray || IsList(type))
            {
                Type e = ElementType(type);
                var items = value as IList;
                sb.Append('[');
                if (items != null && items.Count > 0)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        NewLine(sb, pretty, depth + 1);
                        WriteValue(sb, items[i] ?? Create(e), e, pretty, depth + 1);
                    }
                    NewLine(sb, pretty, depth);
                }
                sb.Append(']');
                return;
            }
            if (value == null) value = depth >= MaxDepth ? null : Create(type);
            if (value == null || depth > MaxDepth) { sb.Append("{}"); return; }
            WriteObject(sb, value, type, pretty, depth);
        }
        private static void WriteFloat(StringBuilder sb, float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f)) { sb.Append(float.IsNaN(f) ? "NaN" : f > 0 ? "Infinity" : "-Infinity"); return; }
            string s = f.ToString("R", CultureInfo.InvariantCulture);
            if (s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) s += ".0";
            sb.Append(s);
        }
        private static void WriteDouble(StringBuilder sb, double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) { sb.Append(double.IsNaN(d) ? "NaN" : d > 0 ? "Infinity" : "-Infinity"); return; }
            string s = d.ToString("R", CultureInfo.InvariantCulture);
            if (s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) s += ".0";
            sb.Append(s);
        }
        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------------- reading ----------------
        private static void ReadInto(JsonElement e, ref object target, Type type, int depth)
        {
            if (e.ValueKind != JsonValueKind.Object || depth > MaxDepth) return;
            foreach (var f in Fields(type))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement v)) continue;
                object current = f.GetValue(target);
                if (TryRead(v, f.FieldType, current, depth + 1, out object result)) f.SetValue(target, result);
            }
            if (target is ISerializationCallbackReceiver r) r.OnAfterDeserialize();
        }

        private static bool TryRead(JsonElement v, Type type, object current, int depth, out object result)
        {
            result = null;
            try
            {
                if (type == typeof(string))
                {
                    if (v.ValueKind == JsonValueKind.String) { result = v.GetString(); return true; }
                    if (v.ValueKind == JsonValueKind.Null) { result = ""; return true; }
                    return false;
                }
                if (type == typeof(bool))
                {
                    if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { result = v.GetBoolean(); return true; }
                    if (v.ValueKind == JsonValueKind.Number) { result = v.GetDouble() != 0; return true; }
                    return false;
                }
                if (type.IsEnum)
                {
                    if (v.ValueKind == JsonValueKind.Number) { result = Enum.ToObject(type, v.GetInt64()); return true; }
                    if (v.ValueKind == JsonValueKind.String && Enum.TryParse(type, v.GetString(), true, out object ev)) { result = ev; return true; }
                    return false;
                }
                if (type.IsPrimitive)
                {
                    double d;
                    if (v.ValueKind == JsonValueKind.Number) d = v.GetDouble();
                    else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { }
                    else if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) d = v.GetBoolean() ? 1 : 0;
                    else return false;
                    if (type == typeof(float)) result = (float)d;
                    else if (type == typeof(double)) result = d;
                    else if (type == typeof(long) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l)) result = l;
                    else if (type == typeof(ulong) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out ulong ul)) result = ul;
                    else if (type == typeof(char)) result = (char)(int)d;
                    else result = Convert.ChangeType(Math.Truncate(d), type, CultureInfo.InvariantCulture);
                    return true;
                }
                if (type == typeof(Rect))
                {
                    if (v.ValueKind != JsonValueKind.Object) return false;
                    float Get(string n) => v.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Number ? (float)p.GetDouble() : 0f;
                    result = new Rect(Get("x"), Get("y"), Get("width"), Get("height"));
                    return true;
                }
                if (typeof(Object).IsAssignableFrom(type)) return false; // instance IDs cannot be resolved outside the editor
                if (type.IsArray || IsList(type))
                {
                    if (v.ValueKind != JsonValueKind.Array) return false;
                    Type et = ElementType(type);
                    var items = new List<object>();
                    foreach (var item in v.EnumerateArray())
                    {
                        object fresh = Create(et);
                        if (TryRead(item, et, fresh, depth + 1, out object r)) items.Add(r);
                        else items.Add(fresh);
                    }
                    if (type.IsArray)
                    {
                        var arr = Array.CreateInstance(et, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        result = arr;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (var i in items) list.Add(i);
                        result = list;
                    }
                    return true;
                }
                if (v.ValueKind != JsonValueKind.Object) return false;
                object target = current ?? Create(type);
                if (target == null) return false;
                ReadInto(v, ref target, type, depth);
                result = target;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException || ex is InvalidCastException)
            {
                return false;
            }
        }
    }
}
