namespace LicenseBase.Models
{
    /// <summary>
    /// Wraps a posted string body, e.g. a setting value.
    /// </summary>
    public class StringContainer
    {
        public string Value { get; set; }
    }
}
