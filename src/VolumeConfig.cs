/*
 * Reads, writes, formats and parses the volume options in a config's GalaxySettings, located by
 * reflection. OptionFields holds the GalaxySettings fields GalaxyConfig does not declare.
 * SettingsFor merges those from config.volume with the shared fields taken from the config itself
 * into a new, validated settings object. For rings, reading is limited to RingConfig's option list
 * under its key names. Format and TryParse use the invariant culture, with components separated by
 * commas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace GalacticDisk
{
    public static class VolumeConfig
    {
        // The GalaxySettings fields that GalaxyConfig does not share, in declaration order.
        public static readonly FieldInfo[] OptionFields = GetOptionFields();

        static FieldInfo[] GetOptionFields()
        {
            var fields = new List<FieldInfo>();
            foreach (FieldInfo field in typeof(GalaxySettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (typeof(GalaxyConfig).GetField(field.Name) == null) fields.Add(field);
            // GetFields does not promise any order, so sorting by metadata token gives a stable
            // order for Export.
            fields.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
            return fields.ToArray();
        }

        public static void Read(ConfigNode node, GalaxyConfig config)
        {
            if (node.HasValue("renderMode"))
            {
                DiskRenderMode renderMode;
                // Parsing ignores case. IsDefined also rejects numeric text that matches no
                // member, such as "7", which TryParse alone would accept. On failure the current
                // mode is kept.
                if (Enum.TryParse(node.GetValue("renderMode"), true, out renderMode) && Enum.IsDefined(typeof(DiskRenderMode), renderMode))
                    config.renderMode = renderMode;
                else Debug.LogWarning("[GalacticDisk] Unknown renderMode; using Particles.");
            }
            foreach (FieldInfo field in OptionFields)
            {
                if (config.isRing && !RingConfig.IsVolumeOption(field.Name)) continue;
                string name = config.isRing ? RingConfig.OptionName(field.Name) : field.Name;
                object value;
                // Missing or unparsable values leave the existing volume value in place.
                if (node.HasValue(name) && TryParse(field.FieldType, node.GetValue(name), out value)) field.SetValue(config.volume, value);
            }
        }

        // Shared fields come from the config itself, all others from its volume settings.
        public static GalaxySettings SettingsFor(GalaxyConfig config)
        {
            var settings = new GalaxySettings();
            foreach (FieldInfo field in typeof(GalaxySettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                FieldInfo shared = typeof(GalaxyConfig).GetField(field.Name);
                // A name found on GalaxyConfig wins, so shared fields always follow the config and
                // never config.volume.
                field.SetValue(settings, shared != null ? shared.GetValue(config) : field.GetValue(config.volume));
            }
            // Ring limits are applied after copying, so they override any volume values, and rings
            // are pinned to renderer version 1.
            if (config.isRing) RingConfig.Configure(settings);
            if (config.isRing) settings.rendererVersion = 1;
            // Validate runs last so it sees the final, overridden values.
            settings.Validate();
            return settings;
        }

        public static void ApplyMilkyWayPreset(GalaxyConfig config)
        {
            var preset = new GalaxySettings();
            config.renderMode = DiskRenderMode.Volumetric;
            config.volume = preset;
            // The preset's shared values are copied onto the config's own fields. The
            // null-conditional skips GalaxySettings fields that GalaxyConfig lacks.
            foreach (FieldInfo field in typeof(GalaxySettings).GetFields(BindingFlags.Public | BindingFlags.Instance)) typeof(GalaxyConfig).GetField(field.Name)?.SetValue(config, field.GetValue(preset));
            config.insideOpacityMultiplier = .2f; config.atmosphereOpacityMultiplier = .01f; config.atmosphereNightOpacityMultiplier = .65f;
        }

        public static string Export(GalaxyConfig config, bool includeInactive = false)
        {
            // Returns an empty string unless the mode is Volumetric or includeInactive is set.
            if (!includeInactive && config.renderMode != DiskRenderMode.Volumetric) return "";
            var text = new StringBuilder();
            foreach (FieldInfo field in OptionFields) text.Append("    ").Append(field.Name).Append(" = ").Append(Format(field.GetValue(config.volume))).Append('\n');
            return text.ToString();
        }

        public static string Format(object value)
        {
            // "R" round-trip formatting lets float.TryParse recover the same float. Components are
            // joined with ", ", for example "1, 2.5, -3".
            if (value is Vector3) { Vector3 v = (Vector3)value; return v.x.ToString("R", CultureInfo.InvariantCulture)+", "+v.y.ToString("R", CultureInfo.InvariantCulture)+", "+v.z.ToString("R", CultureInfo.InvariantCulture); }
            if (value is Color) { Color c = (Color)value; return string.Join(", ", new string[] { c.r.ToString("R", CultureInfo.InvariantCulture), c.g.ToString("R", CultureInfo.InvariantCulture), c.b.ToString("R", CultureInfo.InvariantCulture), c.a.ToString("R", CultureInfo.InvariantCulture) }); }
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is bool) return (bool)value ? "true" : "false";
            // Ints, strings and enums fall through to invariant-culture conversion.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            // Each branch rejects text that fails to parse by returning false with value left
            // null.
            if (type == typeof(bool)) { bool b; if (!bool.TryParse(text, out b)) return false; value = b; }
            else if (type == typeof(int)) { int i; if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return false; value = i; }
            else if (type == typeof(float)) { float f; if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out f) || float.IsNaN(f) || float.IsInfinity(f)) return false; value = f; }
            else if (type == typeof(Vector3))
            { string[] t = text.Split(','); if (t.Length != 3) return false; float x,y,z; if (!float.TryParse(t[0].Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out x)||!float.TryParse(t[1].Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out y)||!float.TryParse(t[2].Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out z)||float.IsNaN(x)||float.IsNaN(y)||float.IsNaN(z)||float.IsInfinity(x)||float.IsInfinity(y)||float.IsInfinity(z))return false; value=new Vector3(x,y,z); }
            else if (type == typeof(Color)) { Color c; if (!GalaxySettings.TryParseColor(text, out c)) return false; value = c; }
            else return false;
            return true;
        }
    }
}
