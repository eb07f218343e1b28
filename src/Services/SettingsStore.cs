/*
 * Stores PetSettings as JSON in a PetDesktop folder under the roaming application-data directory,
 * with frames defaulting to a subfolder there. Load swallows errors: a missing, unreadable or null
 * file yields fresh settings that point at the default frames folder. Save normalizes before
 * writing and wraps any failure in a PetDesktopException.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using PetDesktop.Models;

namespace PetDesktop.Services
{
    public static class SettingsStore
    {
        public static string SettingsDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PetDesktop"); }
        }

        public static string SettingsPath
        {
            get { return Path.Combine(SettingsDirectory, "settings.json"); }
        }

        public static string DefaultFramesDirectory
        {
            get { return Path.Combine(SettingsDirectory, "frames"); }
        }

        public static PetSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var s = ReadJson<PetSettings>(SettingsPath);
                    if (s != null)
                    {
                        // Loaded data goes through the same Normalize step that Save applies.
                        s.Normalize();
                        return s;
                    }
                }
            }
            catch
            {
            }

            // The fallback sets only the frames folder and leaves every other setting at its
            // default.
            return new PetSettings { FramesDirectory = DefaultFramesDirectory };
        }

        public static void Save(PetSettings settings)
        {
            // A null argument is ignored silently instead of throwing.
            if (settings == null) return;
            settings.Normalize();
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                WriteJson(SettingsPath, settings);
            }
            catch (Exception ex)
            {
                throw new PetDesktopException("保存设置失败：" + ex.Message, ex);
            }
        }

        public static void WriteJson<T>(string path, T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, value);
                File.WriteAllBytes(path, ms.ToArray());
            }
        }

        public static T ReadJson<T>(string path)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var fs = File.OpenRead(path))
            {
                // A JSON payload whose type does not match T fails here, and Load's catch absorbs
                // that failure.
                return (T)serializer.ReadObject(fs);
            }
        }
    }
}
