// Stand-in for the Unity engine's JsonUtility: Unity is not rebuilt; only what the SDK and its example
// host call. System.Text.Json bound to Unity's serialisation rules: public fields only (not
// properties, readonly or [NonSerialized] ones), of serialisable types (primitives, enums, strings,
// Unity structs, [Serializable] classes and structs, one-dimensional arrays and List<T> of those);
// names match case-sensitively, enums are numbers, unknown keys are skipped and missing keys keep
// the default.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UnityFieldsOnly } },
        };

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            if (!json.TrimStart().StartsWith("{")) throw new ArgumentException("JSON must represent an object type.");
            try
            {
                return JsonSerializer.Deserialize<T>(json, s_options);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        private static void UnityFieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                if (!(info.Properties[i].AttributeProvider is FieldInfo f) || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))
                    || !Serializable(f.FieldType, true))
                {
                    info.Properties.RemoveAt(i);
                }
            }
        }

        private static bool Serializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && Serializable(t.GetGenericArguments()[0], false);
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || Nullable.GetUnderlyingType(t) != null) return false;
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}
