/*
 * Plain data holder pairing an integer tag with a path string.
 */
namespace GalneRa.Configurations
{
    internal class SplitImage
    {
        public int tag { get; set; }

        public string Path { get; set; }
    }
}
