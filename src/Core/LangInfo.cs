namespace WindowsPrivacy.Core
{
    /// <summary>One entry of languages.json.</summary>
    public class LangInfo
    {
        public string Tag { get; set; }
        public string Name { get; set; }
        public string[] AltTags { get; set; }
        public string Culture { get; set; }
        public string Font { get; set; }

        // The language boxes show the entry as its name.
        public override string ToString() { return Name ?? Tag; }
    }
}
