/*
 * Lazily yields a header and then one indented "index: name" line per build scene.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WKLoc.Core
{
    public static class SceneLogFormatter
    {
        public static IEnumerable<string> FormatBuildScenes(IEnumerable<(int Index, string Path)> scenes)
        {
            yield return "Build scenes:";
            foreach (var scene in scenes)
            {
                var name = Path.GetFileNameWithoutExtension(scene.Path);
                // A path with no usable file name prints as <unknown>, so every index still gets a
                // line.
                if (string.IsNullOrWhiteSpace(name)) name = "<unknown>";
                yield return string.Format("  {0}: {1}", scene.Index, name);
            }
        }
    }
}
