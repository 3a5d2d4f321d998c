/*
 * Loads every *.json under MTFO's custom folder DLXCustom/FogSphere/ as one FogSphereFile, in file
 * name order, writing a template that matches no level when the folder holds no file. A file that
 * fails to parse is logged and skipped while the others load. ForLevel picks the entries of one
 * level layout from the loaded files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace FogSphere
{
    public static class FogSphereConfig
    {
        private static readonly List<FogSphereFile> s_files = new List<FogSphereFile>();

        /// <summary>
        /// Case-insensitive names, skipped comments and trailing commas let hand-edited files
        /// parse; indentation applies only to the template.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true
        };

        public static void Load()
        {
            // Without MTFO's path the previous files stay loaded, and the next call retries.
            string customPath = GetMtfoCustomPath();
            if (string.IsNullOrEmpty(customPath))
            {
                FogSpherePlugin.Log?.LogWarning("[FogSphere] MTFO CustomPath not available, retrying later");
                return;
            }
            try
            {
                string dir = Path.Combine(customPath, "DLXCustom", "FogSphere");
                Directory.CreateDirectory(dir);
                if (Directory.GetFiles(dir, "*.json").Length == 0)
                    WriteTemplate(Path.Combine(dir, "Template.json"));
                string[] paths = Directory.GetFiles(dir, "*.json");
                Array.Sort(paths, StringComparer.OrdinalIgnoreCase);

                var files = new List<FogSphereFile>();
                foreach (string path in paths)
                {
                    try
                    {
                        FogSphereFile file = JsonSerializer.Deserialize<FogSphereFile>(File.ReadAllText(path), JsonOpts);
                        if (file == null) continue;
                        if (file.FogSphere == null) file.FogSphere = new List<FogSphereEntry>();
                        files.Add(file);
                        FogSpherePlugin.Log?.LogInfo($"[FogSphere] loaded {Path.GetFileName(path)}: layout={file.MainLevelLayout} spheres={file.FogSphere.Count}");
                    }
                    catch (Exception e)
                    {
                        FogSpherePlugin.Log?.LogError($"[FogSphere] skipped {Path.GetFileName(path)}: {e.Message}");
                    }
                }
                s_files.Clear();
                s_files.AddRange(files);
                FogSpherePlugin.Log?.LogInfo($"[FogSphere] config loaded: {files.Count} file(s) from {dir}");
            }
            catch (Exception e)
            {
                FogSpherePlugin.Log?.LogError($"[FogSphere] config load failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returns a new list, in file order, of each entry whose file's MainLevelLayout is the
        /// level or whose own LevelLayoutData holds it.
        /// </summary>
        public static List<FogSphereEntry> ForLevel(uint levelId)
        {
            var result = new List<FogSphereEntry>();
            foreach (FogSphereFile file in s_files)
            {
                foreach (FogSphereEntry e in file.FogSphere)
                {
                    if (e != null && (file.MainLevelLayout == levelId || (e.LevelLayoutData != null && e.LevelLayoutData.Contains(levelId))))
                        result.Add(e);
                }
            }
            return result;
        }

        private static string GetMtfoCustomPath()
        {
            try
            {
                // Found by reflection, so there is no compile-time reference to MTFO.
                Type t = Type.GetType("MTFO.Managers.ConfigManager, MTFO");
                if (t == null)
                    return null;
                FieldInfo f = t.GetField("CustomPath", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (f != null)
                    return f.GetValue(null) as string;
                PropertyInfo p = t.GetProperty("CustomPath", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                return p?.GetValue(null) as string;
            }
            catch { return null; }
        }

        private static void WriteTemplate(string path)
        {
            // Layout 0 and an entry without levels match no level until edited.
            var template = new FogSphereFile { MainLevelLayout = 0, FogSphere = new List<FogSphereEntry> { new FogSphereEntry() } };
            File.WriteAllText(path, JsonSerializer.Serialize(template, JsonOpts));
            FogSpherePlugin.Log?.LogInfo("[FogSphere] template written: " + path);
        }
    }
}
