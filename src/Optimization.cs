/*
 * Describes one optimization: its display texts, the file used when it is off, its feature name
 * and whether the release turns it on; only OnFile can change after construction.
 */
namespace ElvaLio
{
    public sealed class Optimization
    {
        public readonly string Name;
        public readonly string Short;
        public readonly string Description;
        public string OnFile;
        public readonly string OffFile;
        public readonly string Feature;
        public readonly bool ReleaseOn;
        public Optimization(string name, string shortName, string description, string offFile, string feature, bool releaseOn)
        {
            Name = name; Short = shortName; Description = description; OffFile = offFile; Feature = feature; ReleaseOn = releaseOn;
        }
    }
}
