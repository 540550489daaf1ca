// Stand-in for Unity's JsonUtility, handing on to Newtonsoft.Json with Unity's rules: public and
// [SerializeField] fields are written, properties are not, and a field missing from the text
// keeps its value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        public static string ToJson(object value) => ToJson(value, false);

        public static string ToJson(object value, bool prettyPrint)
        {
            if (value == null) return string.Empty;
            var text = new StringWriter();
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
            {
                JsonSerializer.Create(Settings).Serialize(writer, value);
            }

            return text.ToString();
        }

        /// <summary>
        /// Unity's FromJson throws for types derived from UnityEngine.Object, such as MonoBehaviour
        /// or ScriptableObject; this stub has no such check and passes every type on to Newtonsoft.
        /// </summary>
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json, Settings);

        public static void FromJsonOverwrite(string json, object target)
        {
            if (!string.IsNullOrEmpty(json)) JsonConvert.PopulateObject(json, target, Settings);
        }

        /// <summary>Fields Unity would serialize, in declaration order from the base class down.</summary>
        private sealed class FieldResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = new List<JsonProperty>();
                var chain = new Stack<Type>();
                for (Type current = type; current != null && current != typeof(object) && current != typeof(Object); current = current.BaseType)
                {
                    chain.Push(current);
                }

                foreach (Type current in chain)
                {
                    foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Unlike Unity, this checks no field type for serializability, so nested
                        // classes without [Serializable], and dictionaries, are still written.
                        if (field.IsNotSerialized || field.IsInitOnly || typeof(Object).IsAssignableFrom(field.FieldType)) continue;
                        if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)) continue;
                        JsonProperty property = CreateProperty(field, memberSerialization);
                        property.Readable = property.Writable = true;
                        properties.Add(property);
                    }
                }

                return properties;
            }
        }
    }
}
