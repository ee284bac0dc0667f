// Stand-in for the Standalone File Browser package (SFB): native open-file dialogs. No desktop dialog exists
// here, so a panel shows nothing and returns no selection, as when the player cancels it.
using System;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            return Array.Empty<string>();
        }
    }
}
