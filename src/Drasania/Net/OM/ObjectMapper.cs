using MiniJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Drasania.Net;
namespace Drasania.Net.OM {
    /// <summary>
    /// Maps between plain objects and string-keyed dictionaries by reflection over public instance
    /// members declared directly on the type; inherited members are not visited.
    /// </summary>
    public static class ObjectMapper {
        private static MemberInfo[] GetMembers(Type type) {
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            // Properties come before fields, so on output a property's key is added before any
            // field's.
            var members = new List<MemberInfo>(properties);
            members.AddRange(fields);
            return members.ToArray();
        }

        private static void SetMemberValue(MemberInfo info, System.Object obj, System.Object value) {
            if (info is FieldInfo) {
                FieldInfo fieldInfo = (info as FieldInfo);
                fieldInfo.SetValue(obj, value);
            } else if (info is PropertyInfo) {
                PropertyInfo propInfo = (info as PropertyInfo);
                propInfo.SetValue(obj, value, null);
            }
        }

        private static System.Object GetMemberValue(MemberInfo info, System.Object obj) {
            if (info is FieldInfo) {
                FieldInfo fieldInfo = (info as FieldInfo);
                return fieldInfo.GetValue(obj);
            } else if (info is PropertyInfo) {
                PropertyInfo propInfo = (info as PropertyInfo);
                return propInfo.GetValue(obj, null);
            } else {
                return null;
            }
        }

        private static Type GetMemberType(MemberInfo info) {
            if (info is FieldInfo) {
                FieldInfo fieldInfo = (info as FieldInfo);
                return fieldInfo.FieldType;
            } else if (info is PropertyInfo) {
                PropertyInfo propInfo = (info as PropertyInfo);
                return propInfo.PropertyType;
            } else {
                return null;
            }
        }

        /// <summary>
        /// Serializes T as a JSON object.
        /// Public fields and properties will be inspected for serialization
        /// </summary>
        /// <param name="obj">Any typeof(T) instance to be serialized as JSON</param>
        /// <returns>
        /// 'obj' represented as JSON string
        /// </returns>
        public static string MapToJSON<T>(T obj, params CustomMapRule[] customRules) where T : new() {
            return Json.Serialize(
                MapToDictionary(obj, customRules)
                );
        }

        /// <summary>
        /// Maps input JSON in to output typeof(T)
        /// </summary>
        /// <param name="json"></param>
        /// <returns>An instantiated type T with values from the JSON object</returns>
        /// <exception cref="System.ArgumentException">Thrown if JSON cannot be type T</exception>
        public static T MapFromJSON<T>(string json, params CustomMapRule[] customRules) where T : new() {
            Dictionary<string, object> dict = Json.Deserialize(json) as Dictionary<string, object>;
            return MapFromDictionary<T>(dict, customRules);
        }

        /// <summary>
        /// Maps a dictionary of <string, object> to the output typeof(T). 
        /// </summary>
        /// <param name="dict">An input string - object dictionary of key values. Serializable, so will be usable by most known JSON frameworks and bolt.</param>
        /// <returns>An instantiated type T with values from the dictionary</returns>
        /// <exception cref="System.ArgumentException">Thrown if any object types in dict cannot be mapped to T's fields (types mismatch)</exception>
        public static T MapFromDictionary<T>(IDictionary<string, object> dict, params CustomMapRule[] customRules) where T : new() {
            return (T)MapFromDictionary(typeof(T), dict, customRules);
        }

        /// <summary>
        /// Dictionary targets are copied through TryConvert; any other target needs a parameterless
        /// constructor for Activator.CreateInstance.
        /// </summary>
        private static object MapFromDictionary(Type type, IDictionary<string, object> dict, params CustomMapRule[] customRules) {
            if (dict == null) {
                throw new Exception("Can't object map a null dictionary.");
            }
            // A closed Dictionary<,> target is treated as the whole payload rather than as an
            // object whose members are looked up by key.
            if (type.IsGenericType && typeof(Dictionary<,>) == type.GetGenericTypeDefinition()) {
                // if type is a dictionary we just copy over the dictionary
                var t = TryConvert("root", dict, type, customRules);
                // TryConvert returns the source unchanged when it cannot convert, so a type check
                // is the only way to spot that nothing happened.
                if (t == null || t.GetType() != type) {
                    throw new Exception("Can't map IDictionary<string, object> to the dictionary type " + type);
                }
                return t;
            }
            // create an object of type T to be filled in by this method
            object obj = Activator.CreateInstance(type);
            // get all public fields
            foreach (MemberInfo info in GetMembers(type)) {
                // Ignore on a member skips it in both directions.
                if (info.GetCustomAttributes(typeof(Ignore), true).Length > 0) {
                    continue;
                }

                // Compiler-generated backing fields of auto-properties would duplicate the
                // property itself.
                if (info.Name.Contains("k__BackingField")) {
                    // This is the <Blah>k_BackingField shit.
                    continue;
                }

                // GetSetMethod(true) also finds private setters, so only get-only properties are
                // skipped here.
                var propInfo = type.GetProperty(info.Name);
                // check auto properties without setters, which cause an exception when using SetValue
                if (propInfo != null && propInfo.GetSetMethod(true) == null) {
                    // private setter, can't set this field of the object so we just skip it
                    continue;
                }
                // find a match in the dictionary. Case sensitive
                object dictObj;
                // Key lookup is case sensitive, so "Name" will not fill a member called "name".
                if (!dict.TryGetValue(info.Name, out dictObj)) {
                    // now we need to check if we care about this variable, i.e. does it have the Require attribute
                    bool required = (info.GetCustomAttributes(typeof(Require), true).Length > 0) || type.GetCustomAttributes(typeof(Require), true).Length > 0;
                    if (required) {
                        throw new Exception("Missing key '" + info.Name + "' of type " + GetMemberType(info).Name + " in dictionary");
                    }
                } else {
                    System.Type objType;
                    Type memberType = GetMemberType(info);

                    // Null only reaches reference and Nullable<> members; a plain value type such
                    // as int rejects it.
                    if (dictObj == null) {
                        if (!memberType.IsValueType || Nullable.GetUnderlyingType(memberType) != null) {
                            // The target is a reference or nullable type, so it can hold null.
                            SetMemberValue(info, obj, null);
                            continue;
                        } else {
                            throw new Exception("'" + info.Name + "' can't be set to null");
                        }
                    }

                    objType = dictObj.GetType();

                    // we check both T and the underlying type because T may be a Nullable<>
                    memberType = Nullable.GetUnderlyingType(memberType) ?? memberType;

                    // A custom rule matches only an exact destination and source type pair; the
                    // first one that matches is used.
                    CustomMapRule customRule = customRules.FirstOrDefault(r => r.destType == memberType && r.sourceType == objType);
                    if (customRule != null) {
                        dictObj = customRule.Convert(dictObj);
                    } else if ((dictObj is Dictionary<string, object>) &&
                        !memberType.IsAssignableFrom(objType) &&
                        !memberType.IsGenericType)
                    {
                            // Going from Dictionary to a custom type. `memberType` is not a generic collection, so we don't try to map subelements.
                            dictObj = MapFromDictionary(memberType, dictObj as Dictionary<string, object>, customRules);
                    } else {
                        // we need to check if we need to do any type conversions such as List to Array
                        dictObj = TryConvert(info.Name, dictObj, memberType, customRules);
                        // ChangeType needs IConvertible, so a value that already fits the member (an
                        // object or interface member, or a list built by TryConvert) is left as it is.
                        try {
                            // Attempt type conversion.
                            if (!memberType.IsAssignableFrom(dictObj.GetType()))
                                dictObj = Convert.ChangeType(dictObj, memberType);
                        } catch (InvalidCastException) {
                            throw new Exception("Unable to convert type " + objType.Name + " to " + memberType.Name + " for " + info.Name);
                        }
                    }

                    // The type is read again because a conversion above may have replaced dictObj.
                    objType = dictObj.GetType();
                    if (memberType.IsAssignableFrom(objType)) {
                        SetMemberValue(info, obj, dictObj);
                    } else {
                        throw new Exception("Failed to assign " + info.Name + ", expected " + memberType.Name + " but was " + objType.Name);
                    }
                }
            }

            return obj;
        }

        /// <summary>
        /// Attempts to convert source object into destionationType. Iterates containers for arrays etc.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destinationType"></param>
        /// <returns></returns>
        private static object TryConvert(string memberName, object source, System.Type destinationType, params CustomMapRule[] customRules) {
            Type sourceType = source.GetType();

            // DateTime is carried as a long count of ticks, the same form that TypeConvert writes.
            if (source is long? && destinationType == typeof(DateTime)) {
                source = new DateTime((source as long?).Value);
            } else if (destinationType.IsArray) {
                // convert ICollection to Array
                System.Type destElementType = destinationType.GetElementType();
                if (sourceType.IsGenericType) {
                    var genericDefinition = sourceType.GetGenericTypeDefinition();
                    var genericArgs = sourceType.GetGenericArguments();
                    // A List<object> is always accepted; the cast below would fail for any other
                    // element type.
                    if (((typeof(List<>) == genericDefinition) && (typeof(object) == genericArgs[0])) ||
                        destElementType.IsAssignableFrom(genericArgs[0]))
                    {
                        var list = (List<object>)source;
                        Array arr = Array.CreateInstance(destElementType, list.Count);
                        for (int i = 0; i < list.Count; ++i) {
                            object element = list[i];
                            object convertedElement = element;
                            try {
                                // A dictionary element is mapped as an object unless the element
                                // type is itself a dictionary type.
                                if (element is IDictionary<string, object> && !typeof(IDictionary<,>).IsAssignableFrom(destElementType)) {
                                    convertedElement = MapFromDictionary(destElementType, element as IDictionary<string, object>, customRules);
                                }
                                else {
                                    convertedElement = System.Convert.ChangeType(TryConvert(memberName, element, destElementType, customRules), destElementType);
                                }
                            } catch (InvalidCastException) {
                                // Falls back to object mapping when ChangeType cannot cast the
                                // element.
                                convertedElement = MapFromDictionary(destElementType, element as IDictionary<string, object>, customRules);
                            }
                            if (convertedElement != null) {
                                arr.SetValue(convertedElement, i);
                            } else{
                                throw new Exception("Failed to map");
                            }
                        }
                        source = arr;
                    }
                }
            } else if (destinationType.IsGenericType &&
                ((typeof(List<>) == destinationType.GetGenericTypeDefinition()) || (typeof(LinkedList<>) == destinationType.GetGenericTypeDefinition()))) {
                    // we have a List<> in destination but haven't built a List for it! Let's do it ourselves
                    if (!sourceType.IsGenericType) {
                        throw new Exception("The type for " + memberName + " must be List<> but was " + sourceType);
                    }
                    var genericDefinition = sourceType.GetGenericTypeDefinition();
                    if (genericDefinition != typeof(List<>)) {
						throw new Exception("The type for " + memberName + " must be List<> but was " + sourceType);
                    }

                    // Only List<object> can be cast here, which is the list type a JSON parser
                    // produces.
                    var objList = (List<object>)source;
                    object resultList = Activator.CreateInstance(destinationType);
                    Type innerType = destinationType.GetGenericArguments()[0];
                    Type[] _types = new Type[] { innerType };
                    // LinkedList<> has no Add taking T, so AddLast is used in its place.
                    MethodInfo addMethod = destinationType.GetGenericTypeDefinition() == typeof(LinkedList<>)
                        ? destinationType.GetMethod("AddLast", _types)
                        : destinationType.GetMethod("Add", _types);
                    object[] _params = new object[1];
                    for (int i = 0; i < objList.Count; ++i) {
                        object element = objList[i];
                        object outElement = null;
                        if (element is IDictionary<string, object> && !typeof(IDictionary<,>).IsAssignableFrom(innerType)) {
                            outElement = MapFromDictionary(innerType, element as IDictionary<string, object>, customRules);
                        }
                        else {
                            outElement = System.Convert.ChangeType(TryConvert(memberName, element, innerType, customRules), innerType);
                        }

                        if (outElement == null)
                            throw new Exception("Failed to convert element " + element + " in list " + memberName);

                        _params[0] = outElement;
                        addMethod.Invoke(resultList, _params);
                    }
                    source = resultList;
            } else if (destinationType.IsEnum && sourceType == typeof(string)) {
                // Enum.Parse is case sensitive here and throws on a name that is not defined.
                source = Enum.Parse(destinationType, source as string);
            } else if (destinationType.IsGenericType && typeof(Dictionary<,>) == destinationType.GetGenericTypeDefinition()
                && sourceType.IsGenericType && (typeof(Dictionary<,>) == sourceType.GetGenericTypeDefinition())) {
                // Destination type is a dictionary
                Type destKeyType = destinationType.GetGenericArguments()[0];
                Type destValueType = destinationType.GetGenericArguments()[1];
                Type sourceKeyType = sourceType.GetGenericArguments()[0];
                Type sourceValueType = sourceType.GetGenericArguments()[1];
                // Keys must be strings in the source and either strings or enum names in the
                // destination.
                if (sourceKeyType != typeof(string) || (destKeyType != typeof(string) && !destKeyType.IsEnum)) {
                    throw new Exception("Doesn't support dictionaries with keys other than 'string'");
                }
                if (destValueType.IsAssignableFrom(sourceValueType) || sourceValueType == typeof(object)) {
                    // if we need to convert to another type, we need to do it manually. 
                    // Unity's JSON parser returns a Dictionary<string, object> for a Dictionary<string, SomeOtherType>
                    // :( the double type is a good example of this. 
                    IDictionary sourceDict = source as IDictionary;
                    source = Activator.CreateInstance(destinationType);
                    IDictionary destDict = source as IDictionary;
                    foreach (DictionaryEntry pair in sourceDict) {
                        try {
                            object value = pair.Value;
                            if (destValueType != typeof(object)) {
                                try {
                                    if (value is IDictionary<string, object> && !typeof(IDictionary<,>).IsAssignableFrom(destValueType)) {
                                        value = MapFromDictionary(destValueType, value as IDictionary<string, object>, customRules);
                                    } else {
                                        value = System.Convert.ChangeType(value, destValueType);
                                    }
                                } catch (InvalidCastException) {
                                    value = MapFromDictionary(destValueType, value as IDictionary<string, object>, customRules);
                                }
                            }
                            object key = pair.Key;
                            if (destKeyType.IsEnum && sourceKeyType == typeof(string)) {
                                var strKey = key as string;
                                // Keys that are not defined in the enum are dropped silently
                                // rather than treated as errors.
                                if (strKey != null && Enum.IsDefined(destKeyType, strKey)) {
                                    key = Enum.Parse(destKeyType, strKey);
                                } else {
                                    continue;
                                }
                            } else {
                                key = System.Convert.ChangeType(key, destKeyType);
                            }
                            destDict.Add(key, value);
                        } catch (Exception e) {
                            // Wraps any per-entry failure so the message names the member and the
                            // value types involved.
                            string error = string.Format("Error mapping member: {0} - Failed to assign value type from '{1}' to '{2}', reason: {3}",
                                memberName,
                                pair.Value.GetType().Name,
                                destValueType.Name,
                                e
                                );
                            throw new Exception(error);
                        }
                    }
                } else {
                    throw new Exception("Can't assign dictionary value type from '"
                        + sourceValueType.Name + "' to '"
                        + destValueType.Name + "'");
                }
            }

            return source;
        }

        private static bool isNullable(System.Type t) {
            return Nullable.GetUnderlyingType(t) != null;
        }

        /// <summary>
        /// Maps a given instance of typeof(T) to a dictionary of <string, object>.
        /// </summary>
        /// <param name="obj">Any typeof(T) instance to be serialized as a <string, object> dictionary</param>
        /// <returns>`obj's` properties and <string, object> values represented as a dictionary</returns>
        public static Dictionary<string, object> MapToDictionary<T>(T obj, params CustomMapRule[] customRules) where T : new() {
            var dict = new Dictionary<string, object>();
            AddClass(obj, dict, 0, customRules);

            return dict;
        }

        private static void AddClass(System.Object obj, IDictionary<string, object> dictionary, int depth, params CustomMapRule[] customRules) {
            // get all public fields
            foreach (MemberInfo info in GetMembers(obj.GetType())) {
                if (info.GetCustomAttributes(typeof(Ignore), true).Length > 0 ||
                    info.Name.Contains("k__BackingField")) {
                    // Skip this.
                    continue;
                }

                var propInfo = obj.GetType().GetProperty(info.Name);
                // Unlike the read path, a property needs both a getter and a setter to be written
                // out.
                if (propInfo != null && (propInfo.GetGetMethod(true) == null || propInfo.GetSetMethod(true) == null)) {
                    // If either is inaccessible, we skip this, this is a private field that is not auto-implemented.
                    continue;
                }

                string name = info.Name;
                System.Object memberObj = GetMemberValue(info, obj);

                System.Object result = TypeConvert(name, memberObj, depth, customRules);
                if (result != null) {
                    dictionary.Add(name, result);
                }
            }
        }

        private static object TypeConvert(string name, System.Object obj, int depth, params CustomMapRule[] customRules) {
            if (obj == null) {
                return null;
            }

            Type type = obj.GetType();
            // Guards against reference cycles: beyond 50 levels of nesting the value is logged and
            // dropped.
            if (depth > 50) {
                Debug.LogError("Infinite loop trying to convert " + name + " of type " + type);
                return null;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal)) {
                return obj;
            } else if (type == typeof(Guid) || type == typeof(TimeSpan)) {
                return obj.ToString();
            } else if (type == typeof(DateTime)) {
                DateTime? converted = obj as DateTime?;
                if (converted != null) {
                    // DateTime is written as ticks so that the read path can rebuild it from a
                    // long.
                    return converted.Value.Ticks;
                }
                throw new Exception("Can't convert " + name + " of type " + type + " to DateTime");
            } else if (type.IsEnum) {
                // Enums are written by name, which matches the Enum.Parse used when reading.
                return obj.ToString();
            } else if (typeof(IDictionary).IsAssignableFrom(type)) {
                var dict = new Dictionary<string, object>();
                IDictionary iDict = obj as IDictionary;
                foreach (DictionaryEntry pair in iDict) {
                    System.Object dictionaryMemberObj = TypeConvert(name, pair.Value, depth + 1, customRules);
                    if (dictionaryMemberObj != null) {
                        // Every key is written with ToString, so enum keys come out as their
                        // names.
                        string keyConverted = pair.Key.ToString();
                        if (keyConverted == null) {
                            throw new Exception("Can't convert key " + pair.Key + " to string in " + name + " of type " + type);
                        }
                        dict.Add(keyConverted, dictionaryMemberObj);
                    }
                }

                return dict;
            } else if (typeof(ICollection).IsAssignableFrom(type)) {
                ICollection col = obj as ICollection;
                List<object> objs = new List<object>(col.Count);
                // Collection is an array or other IEnumerable type, we must convert this to something Unity's 
                // JSON serializer can process, i.e Dictionary<string, object> or List for arrays
                IEnumerator enumerator = col.GetEnumerator();
                while (enumerator.MoveNext()) {
                    System.Object collectionObj = enumerator.Current;
                    System.Object collectionEntry = TypeConvert(name, collectionObj, depth + 1, customRules);
                    if (collectionEntry != null) {
                        objs.Add(collectionEntry);
                    }
                }
                return objs;
            } else if (type.IsClass || type.IsValueType) {
                var dict = new Dictionary<string, object>();
                // obj is some other class type, convert this by serializing its own fields
                AddClass(obj, dict, depth + 1, customRules);
                return dict;
            } else {
                throw new Exception("Can't convert " + name + " of type " + type);
            }
        }

    }
}
