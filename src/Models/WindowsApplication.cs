/*
 * Describes an installed application by name, path and app user model ID; the derived members are
 * JSON-ignored and recomputed from those three.
 */
using Newtonsoft.Json;
using System.Windows.Media;

namespace FenreNix.Models
{
    public class WindowsApplication
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public string AppUserModelId { get; set; }

        [JsonIgnore]
        public bool IsUWP => !string.IsNullOrWhiteSpace(AppUserModelId);

        [JsonIgnore]
        public string Id => Path + AppUserModelId;

        [JsonIgnore]
        public string FormattedName => IsUWP ? $"UWP-{Name}" : Name;
    }

    public class WindowsApplicationDisplay : WindowsApplication
    {
        [JsonIgnore]
        public ImageSource Icon { get; set; }

        [JsonIgnore]
        public bool Checked { get; set; }

        [JsonIgnore]
        public bool Enabled { get; set; }

        public override string ToString()
        {
            // Returns Name, not FormattedName, so the UWP prefix is not shown.
            return Name;
        }
    }
}
