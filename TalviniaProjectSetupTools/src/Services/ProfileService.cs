/*
 * Saves and loads a ProjectSetupProfile as indented JSON, stamping the save time on the profile in
 * UTC round-trip format before writing. Loading returns a new default profile when the file is
 * absent or the JSON deserializes to null.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talvinia.ProjectSetupTools.Models;

namespace Talvinia.ProjectSetupTools.Services
{
    public class ProfileService
    {
        /// <summary>
        /// Case-insensitive property matching lets files whose keys differ only in casing load.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// ذخیره ProjectSetupProfile در فایل JSON.
        /// </summary>
        public void SaveProfile(ProjectSetupProfile profile, string path)
        {
            // تاریخ ذخیره مشخص می‌شود.
            profile.SavedAtUtc = DateTime.UtcNow.ToString("O");

            string json = JsonSerializer.Serialize(profile, JsonOptions);
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// بارگذاری ProjectSetupProfile از فایل JSON.
        /// </summary>
        public ProjectSetupProfile LoadProfile(string path)
        {
            if (!File.Exists(path))
                return new ProjectSetupProfile();

            string json = File.ReadAllText(path);
            var profile = JsonSerializer.Deserialize<ProjectSetupProfile>(json, JsonOptions);
            return profile ?? new ProjectSetupProfile();
        }
    }
}
