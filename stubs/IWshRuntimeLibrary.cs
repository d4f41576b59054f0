// Stand-in for the Windows Script Host Object Model (COM library IWshRuntimeLibrary), compiled where it can't be imported: it writes the shortcut's target, folder and description as lines of text, not a Windows .lnk file.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShell
    {
        /// <summary>
        /// Takes any path; the real WshShell requires a .lnk or .url ending.
        /// </summary>
        public object CreateShortcut(string PathLink)
        {
            return new Shortcut(PathLink);
        }

        private class Shortcut : IWshShortcut
        {
            private readonly string FullName;

            public Shortcut(string PathLink)
            {
                FullName = PathLink;
            }

            public string TargetPath { get; set; }
            public string Description { get; set; }
            public string WorkingDirectory { get; set; }

            public void Save()
            {
                File.WriteAllLines(FullName, new[] { TargetPath, WorkingDirectory, Description });
            }
        }
    }
}
