// Stand-in for Unity's JsonUtility: reads and writes the public and [SerializeField] fields of an
// object and of its [Serializable] classes and lists. Enums are read from a number or a name; a
// Sprite or AudioClip is read from its name as a blank placeholder. Writing covers the strings,
// numbers, bools, lists and classes of the progress data, the only thing written.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                WriteValue(writer, obj);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            object target = Activator.CreateInstance(typeof(T), true);
            FromJsonOverwrite(json, target);
            return (T)target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            ReadInto(doc.RootElement, objectToOverwrite);
        }

        private static void ReadInto(JsonElement element, object target)
        {
            foreach (FieldInfo f in World.SerializedFields(target.GetType()))
            {
                if (element.TryGetProperty(f.Name, out JsonElement value)) f.SetValue(target, ReadValue(value, f.FieldType));
            }
        }

        private static object ReadValue(JsonElement v, Type type)
        {
            if (v.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return v.GetString();
            if (type == typeof(int)) return v.GetInt32();
            if (type == typeof(float)) return v.GetSingle();
            if (type == typeof(bool)) return v.GetBoolean();
            if (type.IsEnum) return v.ValueKind == JsonValueKind.String ? Enum.Parse(type, v.GetString()) : Enum.ToObject(type, v.GetInt32());
            if (type == typeof(Sprite)) return new Sprite { name = v.GetString() };
            if (type == typeof(AudioClip)) return new AudioClip { name = v.GetString() };
            if (typeof(Object).IsAssignableFrom(type)) return null;
            if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (JsonElement item in v.EnumerateArray()) list.Add(ReadValue(item, type.GetGenericArguments()[0]));
                return list;
            }
            object obj = Activator.CreateInstance(type, true);
            ReadInto(v, obj);
            return obj;
        }

        private static void WriteValue(Utf8JsonWriter w, object value)
        {
            // Only strings, bools, ints, lists and objects are handled here: a float or an enum,
            // which Unity writes as a number, falls through to the object branch, and a null value
            // reaches value.GetType() and throws NullReferenceException, where Unity writes a null
            // string field as an empty string.
            switch (value)
            {
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case int i: w.WriteNumberValue(i); return;
                case IList list:
                    w.WriteStartArray();
                    foreach (object item in list) WriteValue(w, item);
                    w.WriteEndArray();
                    return;
            }

            w.WriteStartObject();
            foreach (FieldInfo f in World.SerializedFields(value.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(value));
            }
            w.WriteEndObject();
        }
    }
}
