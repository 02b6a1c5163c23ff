using System;

namespace BrilaTro.Models
{
    /// <summary>A shelf-label report template (.frx) listed in the templates metadata file.</summary>
    public sealed class ShelfLabelTemplateItem
    {
        public string DisplayName { get; set; }
        public string FileName { get; set; }
        public bool IsDefault { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
