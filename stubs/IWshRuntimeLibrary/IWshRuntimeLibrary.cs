// Stand-in for the Windows Script Host's shortcut maker (IWshRuntimeLibrary, a COM library that
// can't be had here). Save() writes the shortcut's fields as "name=value" text lines to the
// link's path.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        int WindowStyle { get; set; }
        void Save();
    }

    public class WshShell
    {
        public IWshShortcut CreateShortcut(string pathLink)
        {
            return new Shortcut(pathLink);
        }

        private class Shortcut : IWshShortcut
        {
            private readonly string pathLink;

            public Shortcut(string pathLink)
            {
                this.pathLink = pathLink;
            }

            public string TargetPath { get; set; }
            public string Arguments { get; set; }
            public string WorkingDirectory { get; set; }
            public string IconLocation { get; set; }
            public int WindowStyle { get; set; }

            public void Save()
            {
                File.WriteAllLines(pathLink, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments,
                    "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation, "WindowStyle=" + WindowStyle });
            }
        }
    }
}
