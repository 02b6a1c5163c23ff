namespace BrilaTro.Models
{
    /// <summary>A row of the AppSettings key/value table.</summary>
    public sealed class AppSetting
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
