/*
 * Finds and loads the mod's shaders from a per-platform asset bundle and caches each shader in a
 * static field. Each public loader checks its cache and calls LoadShaders only on a miss.
 * LoadShaders tries bundle files beside the assembly and under the game folder, then an embedded
 * resource, and returns the first source that yields every requested shader. It throws
 * InvalidOperationException when a bundle was found but unusable, and FileNotFoundException when
 * none was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace GalacticDisk
{
    static class GalaxyShaderAssets
    {
        static Shader volume;
        static Shader volumeV2;
        static Shader stars;
        static Shader particles;
        static Shader distant;
        static Shader singularity;
        internal const string ResourcePrefix = "GalacticDisk.Shaders.";

        /// <summary>
        /// Both shaders are reloaded together when either cache is empty, so the pair comes from
        /// one bundle load.
        /// </summary>
        public static void Load(out Shader volumeShader, out Shader starShader)
        {
            if (volume == null || stars == null)
            {
                var shaders = LoadShaders(new[] { "galaxyvolume", "galaxymeshstars" });
                volume = shaders[0];
                stars = shaders[1];
            }
            volumeShader = volume; starShader = stars;
        }

        public static Shader LoadParticles()
        {
            if (particles == null) particles = LoadShaders(new[] { "galaxyparticles" })[0];
            return particles;
        }

        internal static Shader LoadVolumeV2()
        {
            if (volumeV2 == null) volumeV2 = LoadShaders(new[] { "galaxyvolumev2" })[0];
            return volumeV2;
        }

        internal static Shader LoadDistant()
        {
            if (distant == null) distant = LoadShaders(new[] { "galaxydistant" })[0];
            return distant;
        }

        internal static Shader LoadSingularity()
        {
            if (singularity == null) singularity = LoadShaders(new[] { "galaxysingularity" })[0];
            return singularity;
        }

        /// <summary>
        /// Any platform other than the Linux or macOS player or editor maps to windows.
        /// </summary>
        internal static string CurrentPlatform
        {
            get
            {
                var platform = Application.platform;
                return platform == RuntimePlatform.LinuxPlayer
                    || platform == RuntimePlatform.LinuxEditor ? "linux"
                    : platform == RuntimePlatform.OSXPlayer
                    || platform == RuntimePlatform.OSXEditor ? "macos" : "windows";
            }
        }

        static Shader[] LoadShaders(string[] names)
        {
            var assembly = typeof(GalaxyShaderAssets).Assembly;
            // Location is empty for an assembly loaded from bytes; then only the game-root and
            // embedded sources are tried.
            return LoadShaders(names, CurrentPlatform,
                string.IsNullOrEmpty(assembly.Location) ? null : Path.GetDirectoryName(assembly.Location),
                KSPUtil.ApplicationRootPath, assembly.GetManifestResourceStream);
        }

        /// <summary>
        /// Builds the bundle paths in search order: Assets beside the assembly, Assets one folder
        /// up, then GameData/GalacticDisk/Assets under the game root. Paths are normalised with
        /// GetFullPath and duplicates are dropped, so with the assembly in
        /// GameData/GalacticDisk/Plugins the second and third candidates resolve to the same file
        /// and appear once. Paths that GetFullPath rejects are skipped.
        /// </summary>
        internal static List<string> CandidatePaths(string platform, string assemblyDirectory, string gameRoot)
        {
            var fileName = "galacticdisk-" + platform + ".bundle";
            var paths = new List<string>();
            Action<string> add = candidate =>
            {
                try
                {
                    var full = Path.GetFullPath(candidate);
                    if (!paths.Contains(full)) paths.Add(full);
                }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
                catch (PathTooLongException) { }
            };
            if (!string.IsNullOrEmpty(assemblyDirectory))
            {
                add(Path.Combine(assemblyDirectory, "Assets", fileName));
                add(Path.Combine(assemblyDirectory, "..", "Assets", fileName));
            }
            if (!string.IsNullOrEmpty(gameRoot))
                add(Path.Combine(gameRoot, "GameData", "GalacticDisk", "Assets", fileName));
            return paths;
        }

        /// <summary>
        /// Takes the platform, folders and resource opener as arguments; the private overload above
        /// passes the real ones.
        /// </summary>
        internal static Shader[] LoadShaders(string[] names, string platform, string assemblyDirectory,
            string gameRoot, Func<string, Stream> openEmbedded)
        {
            var candidates = CandidatePaths(platform, assemblyDirectory, gameRoot);
            var diagnostics = new List<string>();
            // A missing file is skipped silently; a file that cannot be loaded, or that lacks a
            // shader, adds a diagnostic and the search moves on.
            foreach (var path in candidates)
            {
                if (!File.Exists(path)) continue;
                try { return ReadShaders(AssetBundle.LoadFromFile(path), names); }
                catch (InvalidOperationException e) { diagnostics.Add(path + ": " + e.Message); }
            }
            var embeddedName = ResourcePrefix + "galacticdisk-" + platform + ".bundle";
            // using accepts a null stream, which means there is no embedded bundle; otherwise the
            // stream is copied into memory because LoadFromMemory takes a byte array.
            using (var source = openEmbedded(embeddedName))
            if (source != null) using (var buffer = new MemoryStream())
            {
                source.CopyTo(buffer);
                try { return ReadShaders(AssetBundle.LoadFromMemory(buffer.ToArray()), names); }
                catch (InvalidOperationException e) { diagnostics.Add("Embedded " + embeddedName + ": " + e.Message); }
            }
            // The exception type separates the two failures: diagnostics mean some bundle was
            // found but unusable, while no diagnostics means no source existed, and the searched
            // paths are listed.
            var diagnostic = diagnostics.Count == 0 ? ""
                : "\n" + string.Join("\n", diagnostics.ToArray());
            if (diagnostics.Count > 0)
                throw new InvalidOperationException("GalacticDisk shaders could not be loaded for " + platform
                    + ". Install the matching DLL and shader bundle, and check graphics-device support." + diagnostic);
            throw new FileNotFoundException("GalacticDisk shader bundle for " + platform + " is missing. Install the complete mod package or a DLL with embedded shaders. Searched:\n"
                + string.Join("\n", candidates.ToArray()));
        }

        /// <summary>
        /// Loads each named shader from its fixed asset path; a null bundle, a missing shader or
        /// one the graphics device cannot run fails the whole request. Unload(false) in finally
        /// frees the bundle but keeps the loaded shaders, on success and failure alike.
        /// </summary>
        static Shader[] ReadShaders(AssetBundle bundle, string[] names)
        {
            if (bundle == null) throw new InvalidOperationException("Cannot read the shader bundle.");
            try
            {
                var result = new Shader[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    result[i] = bundle.LoadAsset<Shader>("assets/galacticdisk/shaders/" + names[i] + ".shader");
                    if (result[i] == null || !result[i].isSupported)
                        throw new InvalidOperationException("Shader " + names[i]
                            + " is missing or unsupported by this graphics device.");
                }
                return result;
            }
            finally { bundle.Unload(false); }
        }
    }
}
