/*
 * Carries a parsed config plus its error and warning messages; it is valid only when a config
 * exists and no error was recorded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GalacticDisk
{
    internal sealed class ConfigEditorResult
    {
        public GalaxyConfig config;
        public readonly List<string> errors = new List<string>();
        public readonly List<string> warnings = new List<string>();
        public bool IsValid { get { return config != null && errors.Count == 0; } }
    }
}
