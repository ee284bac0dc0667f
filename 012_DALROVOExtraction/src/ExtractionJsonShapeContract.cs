/*
 * Checks extraction config JSON against the public instance fields of the contract root type, and
 * keeps a JSON Schema document in step with those same fields. Validate walks a parsed config and
 * collects issues for unknown fields, wrong token types, out-of-range numbers and undefined enum
 * values, without throwing. ValidateJsonSchemaArtifact walks the schema alongside the CLR types
 * and throws on the first mismatch in field names, types or enum lists. GenerateJsonSchemaArtifact
 * rewrites a template's types and enums from the CLR types, then runs that same schema check on
 * the result. All three paths share the field-key tables below.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DALROVO.Extraction
{
    public static class ExtractionJsonShapeContract
    {
        /// <summary>
        /// Fields whose JSON value is an integer that must be a value of the mapped enum. Keys take
        /// the form produced by GetFieldKey, so a field inherited from a base class is keyed by the
        /// base class name.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Type> NumericEnumFields =
            new Dictionary<string, Type>(StringComparer.Ordinal)
            {
                ["ExtractionJsonItemData.rarity"] = typeof(ExtractionItemRarity),
                ["ExtractionJsonItemData.actionPreset"] = typeof(ExtractionItemActionPreset),
                ["ExtractionJsonItemActionPolicyData.equipmentSlotType"] = typeof(ExtractionEquipmentSlotType),
                ["ExtractionJsonItemActionPolicyData.consumptionType"] = typeof(ExtractionItemConsumptionType),
                ["ExtractionJsonLootPityData.targetRarity"] = typeof(ExtractionItemRarity),
                ["ExtractionJsonLeverEffectData.effectType"] = typeof(ExtractionLeverEffectType)
            };

        /// <summary>
        /// Fields whose JSON value is a string that must be a declared member name of the mapped
        /// enum, matched case-sensitively.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Type> StringEnumFields =
            new Dictionary<string, Type>(StringComparer.Ordinal)
            {
                ["ExtractionJsonFacilityData.facilityType"] = typeof(ExtractionFacilityType)
            };

        /// <summary>
        /// Replaces the enum's defined values with a fixed allowed list, both when checking config
        /// values and when writing or checking schema enum arrays; for targetRarity only 2, 3, 4
        /// and 5 pass, whatever the rarity enum declares.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int[]> NumericEnumValueOverrides =
            new Dictionary<string, int[]>(StringComparer.Ordinal)
            {
                ["ExtractionJsonLootPityData.targetRarity"] = new[] { 2, 3, 4, 5 }
            };

        /// <summary>
        /// Returns every problem found rather than stopping at the first; an empty list means the
        /// config matched. Fields present in the type but absent from the JSON are not reported.
        /// </summary>
        public static IReadOnlyList<ExtractionJsonShapeIssue> Validate(JObject root)
        {
            var issues = new List<ExtractionJsonShapeIssue>();
            // A null root yields exactly one type issue with an empty path, since there is no
            // token to take a path from.
            if (root == null)
            {
                issues.Add(new ExtractionJsonShapeIssue(
                    "invalid_field_type",
                    string.Empty,
                    "Extraction config root must be an object."));
                return issues;
            }

            ValidateObject(root, ExtractionJsonConfigProvider.JsonContractRootType, issues);
            return issues;
        }

        /// <summary>
        /// Throws InvalidOperationException on the first mismatch and returns normally on success;
        /// null text is parsed as an empty string and so fails as invalid JSON.
        /// </summary>
        public static void ValidateJsonSchemaArtifact(string schemaText)
        {
            JObject root;
            try
            {
                root = JObject.Parse(schemaText ?? string.Empty);
            }
            catch (JsonException exception)
            {
                throw new InvalidOperationException("Extraction schema artifact is not valid JSON.", exception);
            }

            // Both sections must be objects: properties describes the root type, and $defs is the
            // only place references may point into.
            if (!(root["properties"] is JObject schemaProperties) ||
                !(root["$defs"] is JObject definitions))
            {
                throw new InvalidOperationException("Extraction schema artifact must declare properties and $defs.");
            }

            // A fresh visited set per call means each CLR type is compared once, which also ends
            // recursion on types that contain themselves.
            ValidateSchemaObject(
                ExtractionJsonConfigProvider.JsonContractRootType,
                schemaProperties,
                definitions,
                "root",
                new HashSet<Type>());
        }

        /// <summary>
        /// Returns the template string unchanged when normalization alters nothing, so the
        /// formatting and key order of an already consistent file are kept; otherwise returns the
        /// rewritten schema as indented JSON. Throws on invalid JSON, missing sections, field
        /// drift, or a result that fails ValidateJsonSchemaArtifact.
        /// </summary>
        public static string GenerateJsonSchemaArtifact(string annotationTemplate)
        {
            JObject root;
            try
            {
                root = JObject.Parse(annotationTemplate ?? string.Empty);
            }
            catch (JsonException exception)
            {
                throw new InvalidOperationException(
                    "Extraction schema annotation template is not valid JSON.",
                    exception);
            }

            if (!(root["properties"] is JObject schemaProperties) ||
                !(root["$defs"] is JObject definitions))
            {
                throw new InvalidOperationException(
                    "Extraction schema annotation template must declare properties and $defs.");
            }

            // Snapshot taken before normalization, so despite its name it holds the template as
            // read and serves only for the change check below.
            var normalized = (JObject)root.DeepClone();
            // Mutates root in place, because schemaProperties and definitions are child objects of
            // root and every resolved node is written directly.
            NormalizeSchemaObject(
                ExtractionJsonConfigProvider.JsonContractRootType,
                schemaProperties,
                definitions,
                "root",
                new HashSet<Type>());
            // Serializes and re-parses the rewritten schema so the generated output meets the same
            // checks as a hand-written artifact.
            ValidateJsonSchemaArtifact(root.ToString(Formatting.None));

            // JToken.DeepEquals compares structure, so a template whose types and enums were
            // already right is returned as its original text, not reserialized.
            return JToken.DeepEquals(normalized, root)
                ? annotationTemplate
                : root.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Adds and removes no properties at this level; it only requires the schema's property
        /// names to equal the type's public instance field names, then normalizes each field's
        /// schema.
        /// </summary>
        private static void NormalizeSchemaObject(
            Type targetType,
            JObject schemaProperties,
            JObject definitions,
            string path,
            ISet<Type> visitedTypes)
        {
            // Each type is normalized once per run; later occurrences are skipped, which also
            // stops recursion on self-referencing types.
            if (!visitedTypes.Add(targetType))
            {
                return;
            }

            var targetFields = targetType
                .GetFields(BindingFlags.Public | BindingFlags.Instance)
                .ToDictionary(field => field.Name, field => field, StringComparer.Ordinal);
            var targetNames = targetFields.Keys.OrderBy(name => name, StringComparer.Ordinal).ToArray();
            var schemaNames = schemaProperties
                .Properties()
                .Select(property => property.Name)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
            // Both name lists are sorted ordinally, so order in the template does not matter but
            // spelling and case must match exactly; for example, fields [a, b] against properties
            // [a, c] throws, naming both lists.
            if (!targetNames.SequenceEqual(schemaNames, StringComparer.Ordinal))
            {
                throw new InvalidOperationException(
                    "Extraction schema annotation drift at " + path +
                    ". Expected [" + string.Join(", ", targetNames) +
                    "], found [" + string.Join(", ", schemaNames) + "].");
            }

            foreach (var (fieldName, field) in targetFields)
            {
                NormalizeSchemaToken(
                    field.FieldType,
                    field,
                    schemaProperties[fieldName],
                    definitions,
                    path + "." + fieldName,
                    visitedTypes);
            }
        }

        /// <summary>
        /// Overwrites the type keyword from the CLR type: arrays become array; string, bool, int
        /// and float map to string, boolean, integer and number; anything else becomes object and
        /// must carry properties.
        /// </summary>
        private static void NormalizeSchemaToken(
            Type targetType,
            FieldInfo declaringField,
            JToken schemaToken,
            JObject definitions,
            string path,
            ISet<Type> visitedTypes)
        {
            // For a $ref node this returns the shared $defs entry, so the writes below change the
            // definition that every referencing field uses.
            var schema = ResolveSchemaObject(schemaToken, definitions, path);
            // Enum arrays come from the field's declaration; array element schemas get a null
            // field and so never receive one.
            NormalizeSchemaEnum(declaringField, schema);

            if (targetType.IsArray)
            {
                schema["type"] = "array";
                if (schema["items"] == null)
                {
                    throw new InvalidOperationException(
                        "Extraction schema annotation is missing items at " + path + ".");
                }

                NormalizeSchemaToken(
                    targetType.GetElementType(),
                    null,
                    schema["items"],
                    definitions,
                    path + "[]",
                    visitedTypes);
                return;
            }

            if (targetType == typeof(string))
            {
                schema["type"] = "string";
                return;
            }

            if (targetType == typeof(bool))
            {
                schema["type"] = "boolean";
                return;
            }

            if (targetType == typeof(int))
            {
                schema["type"] = "integer";
                return;
            }

            if (targetType == typeof(float))
            {
                schema["type"] = "number";
                return;
            }

            // Any other CLR type, enums included, is treated as a nested object, matching how
            // ValidateToken handles it.
            schema["type"] = "object";
            if (!(schema["properties"] is JObject openingSchema))
            {
                throw new InvalidOperationException(
                    "Extraction schema annotation is missing properties at " + path + ".");
            }

            NormalizeSchemaObject(targetType, openingSchema, definitions, path, visitedTypes);
        }

        /// <summary>
        /// Writes the enum array only for fields listed in the tables; other fields keep whatever
        /// enum the template has.
        /// </summary>
        private static void NormalizeSchemaEnum(FieldInfo field, JObject schema)
        {
            if (field == null)
            {
                return;
            }

            string fieldKey = GetFieldKey(field);
            if (NumericEnumFields.TryGetValue(fieldKey, out var expectedEnumType))
            {
                // Numeric enums are written in ascending order, taken from the override list where
                // one exists.
                schema["enum"] = new JArray(GetAllowedNumericEnumValues(fieldKey, expectedEnumType));
            }

            if (StringEnumFields.TryGetValue(fieldKey, out expectedEnumType))
            {
                // Names are written in the order Enum.GetNames returns them; the validator sorts
                // both sides, so this order causes no drift.
                schema["enum"] = new JArray(Enum.GetNames(expectedEnumType));
            }
        }

        /// <summary>
        /// Mirror of NormalizeSchemaObject that checks instead of writing; its error text says
        /// field drift rather than annotation drift.
        /// </summary>
        private static void ValidateSchemaObject(
            Type targetType,
            JObject schemaProperties,
            JObject definitions,
            string path,
            ISet<Type> visitedTypes)
        {
            if (!visitedTypes.Add(targetType))
            {
                return;
            }

            var targetFields = targetType
                .GetFields(BindingFlags.Public | BindingFlags.Instance)
                .ToDictionary(field => field.Name, field => field, StringComparer.Ordinal);
            var targetNames = targetFields.Keys.OrderBy(name => name, StringComparer.Ordinal).ToArray();
            var schemaNames = schemaProperties
                .Properties()
                .Select(property => property.Name)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
            if (!targetNames.SequenceEqual(schemaNames, StringComparer.Ordinal))
            {
                throw new InvalidOperationException(
                    "Extraction schema field drift at " + path +
                    ". Expected [" + string.Join(", ", targetNames) +
                    "], found [" + string.Join(", ", schemaNames) + "].");
            }

            foreach (var (fieldName, field) in targetFields)
            {
                ValidateSchemaToken(
                    field.FieldType,
                    field,
                    schemaProperties[fieldName],
                    definitions,
                    path + "." + fieldName,
                    visitedTypes);
            }
        }

        /// <summary>
        /// Follows the same branch order as NormalizeSchemaToken, but each type keyword must
        /// already match; a missing type is reported as &lt;missing&gt;.
        /// </summary>
        private static void ValidateSchemaToken(
            Type targetType,
            FieldInfo declaringField,
            JToken schemaToken,
            JObject definitions,
            string path,
            ISet<Type> visitedTypes)
        {
            var schema = ResolveSchemaObject(schemaToken, definitions, path);
            // The enum check reads the resolved node, so for a referenced field the enum must sit
            // in the $defs entry, not beside the $ref.
            ValidateSchemaEnum(declaringField, schema, path);
            string schemaType = schema.Value<string>("type");

            if (targetType.IsArray)
            {
                RequireSchemaType(schemaType, "array", path);
                if (schema["items"] == null)
                {
                    throw new InvalidOperationException(
                        "Extraction schema array is missing items at " + path + ".");
                }

                ValidateSchemaToken(
                    targetType.GetElementType(),
                    null,
                    schema["items"],
                    definitions,
                    path + "[]",
                    visitedTypes);
                return;
            }

            if (targetType == typeof(string))
            {
                RequireSchemaType(schemaType, "string", path);
                return;
            }

            if (targetType == typeof(bool))
            {
                RequireSchemaType(schemaType, "boolean", path);
                return;
            }

            if (targetType == typeof(int))
            {
                RequireSchemaType(schemaType, "integer", path);
                return;
            }

            if (targetType == typeof(float))
            {
                RequireSchemaType(schemaType, "number", path);
                return;
            }

            RequireSchemaType(schemaType, "object", path);
            if (!(schema["properties"] is JObject openingSchema))
            {
                throw new InvalidOperationException(
                    "Extraction schema object is missing properties at " + path + ".");
            }

            ValidateSchemaObject(targetType, openingSchema, definitions, path, visitedTypes);
        }

        private static void ValidateSchemaEnum(FieldInfo field, JObject schema, string path)
        {
            if (field == null)
            {
                return;
            }

            string fieldKey = GetFieldKey(field);
            if (NumericEnumFields.TryGetValue(fieldKey, out var expectedEnumType))
            {
                var expected = GetAllowedNumericEnumValues(fieldKey, expectedEnumType);
                // A missing enum keyword becomes an empty array, which fails against any non-empty
                // expected list; for example, targetRarity with no enum reports expected [2, 3, 4,
                // 5], found [].
                int[] actual = (schema["enum"]?
                    .Values<int>()
                    .OrderBy(value => value)
                    .ToArray()) ?? System.Array.Empty<int>();
                if (!actual.SequenceEqual(expected))
                {
                    throw new InvalidOperationException(
                        "Extraction schema enum drift at " + path +
                        ". Expected [" + string.Join(", ", expected) +
                        "], found [" + string.Join(", ", actual) + "].");
                }
            }

            if (StringEnumFields.TryGetValue(fieldKey, out expectedEnumType))
            {
                // Both sides are sorted ordinally, so only the set of names and their exact case
                // matter.
                string[] expected = Enum.GetNames(expectedEnumType)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray();
                string[] actual = (schema["enum"]?
                    .Values<string>()
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray()) ?? System.Array.Empty<string>();
                if (!actual.SequenceEqual(expected, StringComparer.Ordinal))
                {
                    throw new InvalidOperationException(
                        "Extraction schema enum drift at " + path +
                        ". Expected [" + string.Join(", ", expected) +
                        "], found [" + string.Join(", ", actual) + "].");
                }
            }
        }

        /// <summary>
        /// Follows a single reference: either a direct $ref or the first non-empty $ref among the
        /// allOf object entries. The returned definition is not resolved again if it is itself a
        /// reference.
        /// </summary>
        private static JObject ResolveSchemaObject(JToken schemaToken, JObject definitions, string path)
        {
            if (!(schemaToken is JObject schema))
            {
                throw new InvalidOperationException(
                    "Extraction schema node must be an object at " + path + ".");
            }

            string reference = schema.Value<string>("$ref");
            if (string.IsNullOrEmpty(reference) &&
                schema["allOf"] is JArray references)
            {
                reference = references
                    .OfType<JObject>()
                    .Select(item => item.Value<string>("$ref"))
                    .FirstOrDefault(value => !string.IsNullOrEmpty(value));
            }

            if (string.IsNullOrEmpty(reference))
            {
                return schema;
            }

            // Only local $defs references are supported; for example,
            // #/$defs/ExtractionJsonItemData looks up the definitions key ExtractionJsonItemData.
            const string definitionPrefix = "#/$defs/";
            if (!reference.StartsWith(definitionPrefix, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Extraction schema uses an unsupported reference at " + path + ": " + reference);
            }

            string typeName = reference.Substring(definitionPrefix.Length);
            if (!(definitions[typeName] is JObject resolved))
            {
                throw new InvalidOperationException(
                    "Extraction schema reference is missing at " + path + ": " + reference);
            }

            return resolved;
        }

        /// <summary>
        /// Uses an ordinal comparison, so the schema type must be a single string that matches
        /// exactly, including case.
        /// </summary>
        private static void RequireSchemaType(string actual, string expected, string path)
        {
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Extraction schema type drift at " + path +
                    ": expected " + expected + ", found " + (actual ?? "<missing>") + ".");
            }
        }

        /// <summary>
        /// Builds a name lookup from the type's public instance fields and checks each JSON
        /// property against it; recursion into nested objects goes through ValidateToken.
        /// </summary>
        private static void ValidateObject(
            JObject value,
            Type targetType,
            ICollection<ExtractionJsonShapeIssue> issues)
        {
            var fields = targetType
                .GetFields(BindingFlags.Public | BindingFlags.Instance)
                .ToDictionary(field => field.Name, field => field, StringComparer.Ordinal);
            foreach (var property in value.Properties())
            {
                // Unknown properties are recorded with their JSON path and not inspected further.
                if (!fields.TryGetValue(property.Name, out var field))
                {
                    issues.Add(new ExtractionJsonShapeIssue(
                        "unknown_field",
                        property.Path,
                        "Unknown extraction field."));
                    continue;
                }

                ValidateToken(property.Value, field.FieldType, field, issues);
            }
        }

        /// <summary>
        /// Adds at most one issue per scalar token; arrays and objects recurse and may add many.
        /// The declaring field is passed only for direct field values, so enum rules do not apply
        /// to array elements.
        /// </summary>
        private static void ValidateToken(
            JToken value,
            Type targetType,
            FieldInfo declaringField,
            ICollection<ExtractionJsonShapeIssue> issues)
        {
            if (targetType.IsArray)
            {
                if (!(value is JArray array))
                {
                    AddTypeIssue(value, issues, "Expected an array.");
                    return;
                }

                Type elementType = targetType.GetElementType();
                foreach (var item in array)
                {
                    // Element issues keep their own JSON paths, such as items[2], because each
                    // token carries its path.
                    ValidateToken(item, elementType, null, issues);
                }

                return;
            }

            if (targetType == typeof(string))
            {
                if (value.Type != JTokenType.String)
                {
                    AddTypeIssue(value, issues, "Expected a string.");
                }
                else if (declaringField != null &&
                         StringEnumFields.TryGetValue(GetFieldKey(declaringField), out var expectedEnumType) &&
                         !IsDefinedEnumName(expectedEnumType, value.Value<string>()))
                {
                    issues.Add(new ExtractionJsonShapeIssue(
                        "invalid_enum",
                        value.Path,
                        "String is not a defined extraction enum name."));
                }

                return;
            }

            if (targetType == typeof(bool))
            {
                if (value.Type != JTokenType.Boolean)
                {
                    AddTypeIssue(value, issues, "Expected a boolean.");
                }

                return;
            }

            if (targetType == typeof(int))
            {
                if (value.Type != JTokenType.Integer)
                {
                    AddTypeIssue(value, issues, "Expected an integer.");
                    return;
                }

                // Newtonsoft can hold integers wider than int in an Integer token, so the text is
                // re-read as decimal. For example, 3000000000 exceeds int.MaxValue and is reported
                // as out of range; a value too large even for decimal fails TryParse and gets the
                // same issue.
                if (!decimal.TryParse(
                        value.ToString(Formatting.None),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var decimalValue) ||
                    decimalValue < int.MinValue ||
                    decimalValue > int.MaxValue)
                {
                    issues.Add(new ExtractionJsonShapeIssue(
                        "number_out_of_range",
                        value.Path,
                        "Integer is outside the supported range."));
                }
                else if (declaringField != null &&
                         NumericEnumFields.TryGetValue(GetFieldKey(declaringField), out var expectedEnumType) &&
                         !IsAllowedNumericEnumValue(declaringField, expectedEnumType, (int)decimalValue))
                {
                    issues.Add(new ExtractionJsonShapeIssue(
                        "invalid_enum",
                        value.Path,
                        "Integer is not a defined extraction enum value."));
                }

                return;
            }

            if (targetType == typeof(float))
            {
                // Integer tokens are accepted for float fields, so 5 is as valid as 5.0.
                if (value.Type != JTokenType.Integer && value.Type != JTokenType.Float)
                {
                    AddTypeIssue(value, issues, "Expected a finite number.");
                    return;
                }

                // Float tokens can carry NaN or infinity, which are rejected here, as is any
                // magnitude above float.MaxValue, such as 1e39.
                if (!double.TryParse(
                        value.ToString(Formatting.None),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var numericValue) ||
                    double.IsNaN(numericValue) ||
                    double.IsInfinity(numericValue) ||
                    Math.Abs(numericValue) > float.MaxValue)
                {
                    issues.Add(new ExtractionJsonShapeIssue(
                        "number_out_of_range",
                        value.Path,
                        "Number is outside the supported range."));
                }

                return;
            }

            // Every remaining CLR type must arrive as a JSON object and is validated field by
            // field.
            if (!(value is JObject nestedObject))
            {
                AddTypeIssue(value, issues, "Expected an object.");
                return;
            }

            ValidateObject(nestedObject, targetType, issues);
        }

        /// <summary>
        /// Blank strings are rejected before parsing; parsing is case-sensitive, and the parsed
        /// value must be a declared member.
        /// </summary>
        private static bool IsDefinedEnumName(Type enumType, string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   Enum.TryParse(enumType, value, false, out object parsed) &&
                   Enum.IsDefined(enumType, parsed);
        }

        /// <summary>
        /// An override list, when present, decides on its own: for targetRarity, 5 passes by list
        /// membership, and 1 fails even if the rarity enum defines it.
        /// </summary>
        private static bool IsAllowedNumericEnumValue(FieldInfo field, Type enumType, int value)
        {
            string fieldKey = GetFieldKey(field);
            if (!NumericEnumValueOverrides.TryGetValue(fieldKey, out int[] allowedValues))
            {
                return Enum.IsDefined(enumType, value);
            }

            return allowedValues.Contains(value);
        }

        /// <summary>
        /// Produces the ascending list that the schema enum must equal; without an override, it is
        /// every declared enum value converted to int.
        /// </summary>
        private static int[] GetAllowedNumericEnumValues(string fieldKey, Type enumType)
        {
            if (NumericEnumValueOverrides.TryGetValue(fieldKey, out int[] allowedValues))
            {
                return allowedValues.OrderBy(value => value).ToArray();
            }

            return Enum.GetValues(enumType)
                .Cast<object>()
                .Select(Convert.ToInt32)
                .OrderBy(value => value)
                .ToArray();
        }

        /// <summary>
        /// The key is the declaring type's simple name plus the field name, with no namespace, so
        /// it matches the table keys whichever subclass is being walked.
        /// </summary>
        private static string GetFieldKey(FieldInfo field)
        {
            return field.DeclaringType?.Name + "." + field.Name;
        }

        /// <summary>
        /// Uses the token's path, or an empty path when there is no token.
        /// </summary>
        private static void AddTypeIssue(
            JToken value,
            ICollection<ExtractionJsonShapeIssue> issues,
            string message)
        {
            issues.Add(new ExtractionJsonShapeIssue(
                "invalid_field_type",
                value?.Path ?? string.Empty,
                message));
        }
    }
}
