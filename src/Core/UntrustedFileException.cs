using System.IO;

namespace WindowsPrivacy.Core
{
    /// <summary>Raised for a file that is not trusted, with the reason.</summary>
    public sealed class UntrustedFileException : IOException
    {
        public string Why { get; }

        /// <summary>
        /// The message reads "path: why"; Why keeps the reason alone.
        /// </summary>
        public UntrustedFileException(string path, string why)
            : base(path + ": " + why)
        {
            Why = why;
        }
    }
}
