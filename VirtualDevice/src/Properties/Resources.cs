using System.IO;

namespace VirtualDevice.Properties
{
    /// <summary>
    /// The program's embedded resources.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The bytes of the embedded device record (src/Properties/evo.json).
        /// </summary>
        internal static byte[] evo
        {
            get
            {
                using var stream = typeof(Resources).Assembly.GetManifestResourceStream("VirtualDevice.Properties.evo.json");
                using var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
