// Stand-in for the ME firmware update tool (FWUpdLcl64.exe / FWUpdLcl.exe) that Update.bat runs.
// It flashes nothing: it checks and reads the image named after -f and reports the way the real
// tool's output is scanned, with a line containing "Error" when the update cannot be done.
using System;
using System.IO;

namespace FWUpdLcl
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string image = null;
            for (int i = 0; i < args.Length; i++)
            {
                // -Y and -ALLOWSV are accepted; only the image path after -f matters here.
                if (string.Equals(args[i], "-f", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    image = args[++i];
                }
            }

            if (string.IsNullOrEmpty(image))
            {
                Console.WriteLine("Error: no image file given with -f.");
                return 1;
            }
            if (!File.Exists(image))
            {
                Console.WriteLine("Error: image file not found: " + image);
                return 1;
            }

            byte[] data = File.ReadAllBytes(image);
            Console.WriteLine("Image: " + Path.GetFileName(image) + ", " + data.Length + " bytes");
            Console.WriteLine("FW update completed (stand-in: nothing was flashed).");
            return 0;
        }
    }
}
