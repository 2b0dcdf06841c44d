using System;
using System.IO;

namespace PeldaVio
{
    /// <summary>
    /// Keeps the saved login text in the user's application data folder.
    /// </summary>
    class StorageServer
    {
        internal static readonly string TokenFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PeldaVio", "token.txt");

        /// <summary>
        /// Replaces the text saved before.
        /// </summary>
        public static void SaveToken(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenFile));
            File.WriteAllText(TokenFile, text);
        }

        /// <summary>
        /// The text SaveToken saved last, or "" when none was saved.
        /// </summary>
        public static string ReadToken()
        {
            return File.Exists(TokenFile) ? File.ReadAllText(TokenFile) : "";
        }
    }
}
