namespace WindowsPrivacy.Core
{
    /// <summary>
    /// Remembers which folder names we renamed aside and the file id they had, so only our own
    /// asides are ever trusted again.
    /// </summary>
    public interface IAsideRecord
    {
        void Add(string path, string id);
        /// <summary>
        /// Takes the id as well, so a folder that reuses a known name is told apart.
        /// </summary>
        bool Knows(string path, string id);
        void Forget(string path);
    }
}
