/*
 * Parses and checks the text of a single disk or ring definition from an editor, and compares a
 * parsed config against one built from fields. Read splits the text into line-numbered tokens,
 * checks the node frame and the key = value shape, then passes the raw strings to ReadValues.
 * ReadValues types each key against Schema, rewrites legacy galaxy keys into their replacements,
 * builds a GalaxyConfig and runs Validate. Errors stop the config from being used, while warnings
 * only inform; ConfigEditorResult carries both lists and the config. Differences reuses Schema to
 * list every key whose value differs between two configs, formatted by Display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace GalacticDisk
{
    static class ConfigEditor
    {
        /// <summary>
        /// Node name for galaxy definitions; the ring node name comes from RingConfig.NodeName.
        /// </summary>
        const string GalaxyNode = "GalacticDiskDefinition";
        /// <summary>
        /// Old galaxy keys that Schema still accepts and ReadValues maps onto colorBulge,
        /// colorArms, colorInterarm and the bulgeScale axes; Differences skips them.
        /// </summary>
        static readonly string[] legacyNames = new[] { "color1", "color2", "bulgeRadius" };

        /// <summary>
        /// Maps each accepted key to the type its value must parse as. Keys come from the public
        /// instance fields of GalaxyConfig, except volume and isRing; for a ring each name is
        /// translated through RingConfig.ConfigFieldName and dropped when that returns null.
        /// renderMode, the VolumeConfig option fields (only ring volume options for rings) and, for
        /// galaxies, the legacy keys are added afterwards. Matching is ordinal, so keys are
        /// case-sensitive, and a later assignment replaces an earlier one for the same key.
        /// </summary>
        internal static Dictionary<string, Type> Schema(bool ring)
        {
            var schema = new Dictionary<string, Type>(StringComparer.Ordinal);
            foreach (var field in typeof(GalaxyConfig).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.Name == "volume" || field.Name == "isRing") continue;
                // innerRingRadius is only in the ring schema, so in a galaxy definition it is
                // reported as an unknown key.
                if (!ring && field.Name == "innerRingRadius") continue;
                var key = ring ? RingConfig.ConfigFieldName(field.Name) : field.Name;
                if (key != null) schema[key] = field.FieldType;
            }
            schema["renderMode"] = typeof(DiskRenderMode);
            foreach (var field in VolumeConfig.OptionFields)
                if (!ring || RingConfig.IsVolumeOption(field.Name))
                    schema[ring ? RingConfig.OptionName(field.Name) : field.Name] = field.FieldType;
            if (!ring)
            {
                schema["color1"] = schema["color2"] = typeof(Color);
                schema["bulgeRadius"] = typeof(float);
            }
            return schema;
        }

        /// <summary>
        /// Tokenizes by hand so each problem can carry its line number. Each token pairs the line
        /// where it starts with its trimmed text; braces are tokens of their own, and newlines and
        /// // comments end a segment. For example "GalacticDiskDefinition\n{\n starCount = 100 //
        /// note\n}" yields (1, name), (2, "{"), (3, "starCount = 100"), (4, "}").
        /// </summary>
        internal static ConfigEditorResult Read(string text)
        {
            var result = new ConfigEditorResult();
            var tokens = new List<KeyValuePair<int, string>>();
            var segment = new StringBuilder();
            int line = 1, segmentLine = 1;
            // Adds the pending segment as a token at the line where its first character appeared;
            // blank segments are dropped.
            void flush()
            {
                var value = segment.ToString().Trim();
                if (value.Length > 0) tokens.Add(new KeyValuePair<int, string>(segmentLine, value));
                segment.Length = 0;
            }
            bool quoted = false;
            text = text ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A // outside quotes starts a comment: the scan stops on the newline, counts it
                // and lets the loop step past it, so no comment text reaches a token.
                if (!quoted && c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                {
                    flush();
                    while (i < text.Length && text[i] != '\n') i++;
                    if (i < text.Length) line++;
                    segmentLine = line;
                    continue;
                }
                // Quote marks stay in the segment; the flag only shields braces and // inside a
                // quoted value.
                if (c == '"') quoted = !quoted;
                // A newline ends the segment whether or not a quote is open, so a value cannot
                // span lines.
                if (c == '\n') { flush(); line++; segmentLine = line; continue; }
                // Carriage returns are dropped so CRLF text gives the same tokens as LF text.
                if (c == '\r') continue;
                if (!quoted && (c == '{' || c == '}'))
                {
                    flush();
                    tokens.Add(new KeyValuePair<int, string>(line, c.ToString()));
                    segmentLine = line;
                    continue;
                }
                // segmentLine records where a segment's first character sits, counting leading
                // spaces that Trim later removes.
                if (segment.Length == 0) segmentLine = line;
                segment.Append(c);
            }
            flush();
            if (quoted) result.errors.Add("Unclosed quotation mark.");
            // A name, an opening brace and a closing brace need at least three tokens.
            if (tokens.Count < 3)
            {
                result.errors.Add("Enter one complete GalacticDiskDefinition or GalacticDiskRingDefinition node.");
                return result;
            }

            // A wrong name is an error, but the body is still parsed so that all errors are
            // reported at once.
            var name = tokens[0].Value;
            if (name != GalaxyNode && name != RingConfig.NodeName)
                result.errors.Add("Line " + tokens[0].Key + ": expected GalacticDiskDefinition or GalacticDiskRingDefinition.");
            if (tokens[1].Value != "{") result.errors.Add("Line " + tokens[1].Key + ": expected an opening brace.");

            bool closed = false;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            var lines = new Dictionary<string, int>(StringComparer.Ordinal);
            // After the name and opening brace, every token must be a key = value line until the
            // first closing brace; any token after that is an error and ends the scan.
            for (int i = 2; i < tokens.Count; i++)
            {
                var token = tokens[i].Value;
                var where = "Line " + tokens[i].Key + ": ";
                if (closed)
                {
                    result.errors.Add(where + "only one definition is allowed in this editor.");
                    break;
                }
                if (token == "}") { closed = true; continue; }
                if (token == "{") { result.errors.Add(where + "nested nodes are not supported here."); continue; }
                int equalsPosition = token.IndexOf('=');
                // equalsPosition is -1 when there is no '=' and 0 when the key would be empty;
                // both are rejected.
                if (equalsPosition <= 0) { result.errors.Add(where + "expected key = value."); continue; }
                var key = token.Substring(0, equalsPosition).Trim();
                var raw = token.Substring(equalsPosition + 1).Trim();
                // The first occurrence of a key is kept, and each later one is an error.
                if (values.ContainsKey(key)) { result.errors.Add(where + "duplicate key '" + key + "'."); continue; }
                // One pair of surrounding quotes is removed, so "abc" becomes abc; a lone quote is
                // left as it is.
                if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"') raw = raw.Substring(1, raw.Length - 2);
                values[key] = raw;
                lines[key] = tokens[i].Key;
            }
            if (!closed) result.errors.Add("Missing closing brace.");
            // Typing and validation run only on text whose frame is sound.
            if (result.errors.Count > 0) return result;

            // The node name picks the schema; lines lets ReadValues prefix its messages with the
            // original line numbers.
            return ReadValues(name == RingConfig.NodeName, values, true, lines);
        }

        /// <summary>
        /// Types and validates raw key strings, whether they come from Read or from another caller.
        /// requireBody controls whether planet must name an existing body; lines is optional and
        /// only adds line prefixes. Unknown keys become warnings and unparsable values become
        /// errors. The node receives the raw strings rather than the parsed values, and
        /// GalaxyConfig.FromConfigNode does the final conversion.
        /// </summary>
        internal static ConfigEditorResult ReadValues(bool ring, Dictionary<string, string> values,
            bool requireBody, Dictionary<string, int> lines = null)
        {
            var result = new ConfigEditorResult();
            var schema = Schema(ring);
            var node = new ConfigNode(ring ? RingConfig.NodeName : GalaxyNode);
            foreach (var entry in values)
            {
                var where = lines != null && lines.ContainsKey(entry.Key)
                    ? "Line " + lines[entry.Key] + ": " : "";
                Type type;
                if (!schema.TryGetValue(entry.Key, out type))
                {
                    result.warnings.Add(where + "unknown key '" + entry.Key + "' is ignored and will be removed by Save to config.");
                    continue;
                }
                object parsed;
                if (!TryValue(type, entry.Value, out parsed))
                {
                    result.errors.Add(where + entry.Key + ": expected " + TypeDescription(type) + "; got '" + entry.Value + "'.");
                    continue;
                }
                node.AddValue(entry.Key, entry.Value);
            }
            // While any value fails to parse, no config is built and result.config is not
            // assigned.
            if (result.errors.Count > 0) return result;

            bool usesTexture; string texturePath;
            // This check looks only at the raw text; whether the file exists is checked later in
            // Validate.
            if (values.TryGetValue("usesTexture", out var textureText) && bool.TryParse(textureText, out usesTexture)
                && usesTexture && (!values.TryGetValue("texturePath", out texturePath) || string.IsNullOrWhiteSpace(texturePath)))
                result.warnings.Add("usesTexture is true but texturePath is empty; the custom texture is disabled and the default texture is used.");

            // Galaxy nodes are rebuilt so that legacy keys never reach FromConfigNode. Known
            // non-legacy keys are copied over. Each renamed colour missing from the text is filled
            // from its legacy key, or else from the GalaxyConfig default formatted by
            // VolumeConfig.Format. With color1 = 1,0,0 and neither colorBulge nor colorArms given,
            // both get 1,0,0, and color2 fills colorInterarm.
            if (!ring)
            {
                var modern = new ConfigNode(GalaxyNode);
                var defaults = new GalaxyConfig();
                foreach (var entry in values)
                    if (schema.ContainsKey(entry.Key) && Array.IndexOf(legacyNames, entry.Key) < 0)
                        modern.AddValue(entry.Key, entry.Value);
                foreach (var renamed in new[] { "colorBulge", "colorArms", "colorInterarm", "armHighlightColor" })
                    if (!values.ContainsKey(renamed))
                    {
                        var legacy = renamed == "colorInterarm" ? "color2" :
                            renamed == "armHighlightColor" ? "" : "color1";
                        modern.AddValue(renamed, values.TryGetValue(legacy, out var old) ? old :
                            VolumeConfig.Format(typeof(GalaxyConfig).GetField(renamed).GetValue(defaults)));
                    }
                // bulgeRadius becomes the scale of every bulge axis not given explicitly, so
                // bulgeRadius = 3 with bulgeScaleY = 1 gives X = 3, Y = 1, Z = 3.
                if (values.ContainsKey("bulgeRadius"))
                    foreach (var axis in new[] { "bulgeScaleX", "bulgeScaleY", "bulgeScaleZ" })
                        if (!values.ContainsKey(axis)) modern.AddValue(axis, values["bulgeRadius"]);
                foreach (var legacy in legacyNames)
                    if (values.ContainsKey(legacy))
                        result.warnings.Add(legacy + " is deprecated; Save to config writes the replacement fields.");
                node = modern;
            }
            // Exceptions thrown while building or validating the config become a single error
            // instead of escaping to the caller.
            try
            {
                result.config = GalaxyConfig.FromConfigNode(node);
                Validate(result, requireBody);
            }
            catch (Exception e) { result.errors.Add("Could not read config: " + e.Message); }
            return result;
        }

        /// <summary>
        /// Strings are accepted as typed. Enum parsing ignores case, and Enum.IsDefined rejects
        /// numeric text such as "7" that parses but names no mode. All other types go to
        /// VolumeConfig.TryParse.
        /// </summary>
        static bool TryValue(Type type, string text, out object value)
        {
            value = null;
            if (type == typeof(string)) { value = text; return true; }
            if (type == typeof(DiskRenderMode))
            {
                DiskRenderMode mode;
                bool ok = Enum.TryParse(text, true, out mode) && Enum.IsDefined(typeof(DiskRenderMode), mode);
                value = mode; return ok;
            }
            return VolumeConfig.TryParse(type, text, out value);
        }

        /// <summary>
        /// Wording used in parse errors; any type not listed falls through to the render mode
        /// wording.
        /// </summary>
        static string TypeDescription(Type type)
        {
            if (type == typeof(bool)) return "true or false";
            if (type == typeof(int)) return "a whole number";
            if (type == typeof(float)) return "a finite number";
            if (type == typeof(Vector3)) return "three comma-separated finite values";
            if (type == typeof(Color)) return "three or four finite RGB(A) values";
            return "Particles or Volumetric";
        }

        /// <summary>
        /// Appends errors for out-of-range values and warnings for settings that have no effect or
        /// get clamped. For rings, the galaxyRadius and starCount checks are reported as ringRadius
        /// and particleCount.
        /// </summary>
        static void Validate(ConfigEditorResult result, bool requireBody)
        {
            var c = result.config;
            var rp = c.isRing ? "ringRadius" : "galaxyRadius";
            var cp = c.isRing ? "particleCount" : "starCount";
            if (requireBody && (string.IsNullOrWhiteSpace(c.planet) || FlightGlobals.GetBodyByName(c.planet) == null))
                result.errors.Add("planet: select an existing celestial body.");
            if (c.galaxyRadius <= 0) result.errors.Add(rp + " must be positive.");
            if (!c.isRing && (float.IsNaN(c.mainMenuScale) || float.IsInfinity(c.mainMenuScale)
                || c.mainMenuScale <= 0)) result.errors.Add("mainMenuScale must be finite and positive.");
            if (c.objectScale <= 0 || c.renderScale <= 0 || float.IsInfinity(c.objectScale * c.renderScale)
                || c.objectScale * c.renderScale <= 0)
                result.errors.Add("objectScale and renderScale must be positive, and their product must be finite and nonzero.");
            // The bounds are inclusive: 0 and 2000000 pass, and 2000001 fails.
            if (c.starCount < 0 || c.starCount > 2000000)
                result.errors.Add(cp + " must be between 0 and 2000000.");
            if (c.diskThickness < 0) result.errors.Add((c.isRing ? "ringThickness" : "diskThickness") + " cannot be negative.");
            if (c.minStarSize <= 0 || c.maxStarSize < c.minStarSize)
                result.errors.Add(c.isRing ? "Particle sizes must be positive, with maxParticleSize >= minParticleSize."
                    : "Star sizes must be positive, with maxStarSize >= minStarSize.");
            if (c.diskScaleLengthFraction <= 0) result.errors.Add("diskScaleLengthFraction must be positive.");
            if (c.rotationPeriod < 0) result.errors.Add("rotationPeriod must be zero (no spin) or positive.");
            // Each name in DiskOpacity.Fields must be a float field of GalaxyConfig, because the
            // value is read by reflection and unboxed as float.
            foreach (var name in DiskOpacity.Fields)
            {
                float value = (float)typeof(GalaxyConfig).GetField(name).GetValue(c);
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0)
                    result.errors.Add(name + " must be finite and nonnegative.");
            }
            if (c.isRing && (c.innerRingRadius < 0 || c.innerRingRadius >= c.galaxyRadius))
                result.errors.Add("innerRingRadius must be nonnegative and smaller than ringRadius.");
            // Only ArgumentException is caught here; other exceptions reach the catch in
            // ReadValues.
            try { DistantGalaxy.Validate(c); }
            catch (ArgumentException e) { result.errors.Add(e.Message); }
            if (c.alignRotationToOrbit)
            {
                if (c.rotationX != 0 || c.rotationZ != 0)
                    result.warnings.Add("rotationX and rotationZ are ignored while alignRotationToOrbit is true.");
            }
            if (c.alignRotationToOrbit && c.inheritBodyRotation)
                result.warnings.Add("inheritBodyRotation also rotates the orbit-aligned disk plane with the body.");
            if (c.usesTexture && !File.Exists(c.texturePath))
                result.warnings.Add("texturePath was not found; the default particle texture will be used.");
            if (c.renderMode == DiskRenderMode.Volumetric && c.usesTexture)
                result.warnings.Add("usesTexture and texturePath only affect Particles mode.");
            if (!c.isRing && c.volume.rendererVersion == 2 && c.renderMode == DiskRenderMode.Particles)
                result.warnings.Add("rendererVersion = 2 only affects Volumetric mode.");
            // The clamp comparison runs only on a config that has no errors.
            if (result.errors.Count > 0) return;
            // Compares each requested setting with the value VolumeConfig.SettingsFor produces.
            // The requested value comes from the same-named GalaxyConfig field when one exists,
            // otherwise from c.volume. Each mismatch becomes a warning that names the key as it is
            // written in the definition.
            var effective = VolumeConfig.SettingsFor(c);
            foreach (var field in typeof(GalaxySettings).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.Name == "isRing" || field.Name == "innerRingRadius") continue;
                // Ring definitions skip settings that have no ring key and are not ring volume
                // options.
                if (c.isRing && RingConfig.ConfigFieldName(field.Name) == null && !RingConfig.IsVolumeOption(field.Name))
                    continue;
                var requested = typeof(GalaxyConfig).GetField(field.Name) is FieldInfo source
                    ? source.GetValue(c) : field.GetValue(c.volume);
                var applied = field.GetValue(effective);
                if (!Equals(requested, applied))
                    result.warnings.Add((c.isRing
                        ? RingConfig.ConfigFieldName(field.Name) ?? RingConfig.OptionName(field.Name) : field.Name)
                        + (c.renderMode == DiskRenderMode.Particles && !c.isRing ? " would be clamped in Volumetric mode: "
                        : " is clamped for rendering: ") + Display(requested) + " -> " + Display(applied) + ".");
            }
        }

        /// <summary>
        /// Lists each key whose value differs between two configs as "key: fields = x; config = y",
        /// plus a line when one is a ring and the other is not. The key set is the schema of the
        /// fields config without its legacy keys. A value is read from a GalaxyConfig field when
        /// the key maps to one; otherwise it comes from the GalaxySettings field in volume, where
        /// particleBrightness is read from starBrightness.
        /// </summary>
        internal static List<string> Differences(GalaxyConfig fields, GalaxyConfig text)
        {
            var result = new List<string>();
            if (fields.isRing != text.isRing)
                result.Add("definition: fields = " + (fields.isRing ? RingConfig.NodeName : GalaxyNode)
                    + "; config = " + (text.isRing ? RingConfig.NodeName : GalaxyNode));
            foreach (var entry in Schema(fields.isRing))
            {
                if (Array.IndexOf(legacyNames, entry.Key) >= 0) continue;
                var fieldName = fields.isRing ? RingConfig.SharedFieldName(entry.Key) : entry.Key;
                var first = fieldName == null ? null : typeof(GalaxyConfig).GetField(fieldName);
                // renderMode is read from GalaxyConfig even when SharedFieldName gives no field
                // for it.
                if (entry.Key == "renderMode") first = typeof(GalaxyConfig).GetField("renderMode");
                var second = typeof(GalaxySettings).GetField(entry.Key == "particleBrightness" ? "starBrightness" : entry.Key);
                var a = first != null ? first.GetValue(fields) : second.GetValue(fields.volume);
                var b = first != null ? first.GetValue(text) : second.GetValue(text.volume);
                if (!Equals(a, b)) result.Add(entry.Key + ": fields = " + Display(a) + "; config = " + Display(b));
            }
            return result;
        }

        /// <summary>
        /// Floats use round-trip formatting, so two values that differ only in their last bits
        /// never print as the same text.
        /// </summary>
        static string Display(object value)
        {
            return value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : VolumeConfig.Format(value);
        }

    }
}
