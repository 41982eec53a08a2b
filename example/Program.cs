/*
 * Runs QuickBootX from the command line: it writes the launch folder and file into the config,
 * loads the image file as package art, then builds the package on the save drive, printing each
 * call's result.
 */
using System;
using System.Drawing;

namespace Example
{
    /// <summary>
    /// Calls QuickBootX as a program would:
    /// QuickBootX.Example.exe GAME_NAME DESCRIPTION LAUNCH_FOLDER LAUNCH_FILE SAVE_DRIVE IMAGE_FILE [demo]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.WriteLine("usage: QuickBootX.Example.exe GAME_NAME DESCRIPTION LAUNCH_FOLDER LAUNCH_FILE SAVE_DRIVE IMAGE_FILE [demo]");
                return 2;
            }

            QuickBootX.QuickBootX Creator = new QuickBootX.QuickBootX();
            Console.WriteLine("UpdateConfig: " + Creator.UpdateConfig(args[2], args[3]));
            Console.WriteLine("UpdateImage: " + Creator.UpdateImage(Image.FromFile(args[5])));
            // Demo is set only when a seventh argument is exactly "demo"; UpdateConfig runs first
            // because packing without it fails.
            Console.WriteLine("CreatePackage: " + Creator.CreatePackage(args[0], args.Length > 6 && args[6] == "demo", true, args[4], args[1]));
            return 0;
        }
    }
}
