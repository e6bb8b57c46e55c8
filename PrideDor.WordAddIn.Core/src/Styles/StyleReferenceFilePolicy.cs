using System;

namespace PrideDor.WordAddIn.Core.Styles
{
    public static class StyleReferenceFilePolicy
    {
        /// <summary>
        /// Only files ending in .docx or .dotx, any case, are accepted; both slash kinds are
        /// separators.
        /// </summary>
        public static bool IsSupportedPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var separator = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            var fileNameStart = separator + 1;
            if (fileNameStart >= path.Length)
            {
                return false;
            }

            var fileName = path.Substring(fileNameStart);
            var extensionStart = fileName.LastIndexOf('.');
            // A name with no dot, or whose only dot is first, such as ".docx", has no extension
            // and is rejected.
            if (extensionStart <= 0)
            {
                return false;
            }

            var extension = fileName.Substring(extensionStart);
            return String.Equals(
                       extension,
                       ".docx",
                       StringComparison.OrdinalIgnoreCase)
                   || String.Equals(
                       extension,
                       ".dotx",
                       StringComparison.OrdinalIgnoreCase);
        }
    }
}
