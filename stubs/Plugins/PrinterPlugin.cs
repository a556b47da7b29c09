// Stand-in for the printer plug-in: a printer is a device, so each print job is written as PNG page images to the folder "Printer" under Application.persistentDataPath.
using System.IO;
using UnityEngine;

public static class PrinterPlugin
{
    public enum PrintScaleMode
    {
        ScaleToFitMaintainAspectRatio,
        AlwaysScaleToFitMaintainAspectRatio
    }

    static int jobCount;

    /// <summary>
    /// The folder the print jobs are written to.
    /// </summary>
    public static string OutputFolder
    {
        get { return Path.Combine(Application.persistentDataPath, "Printer"); }
    }

    /// <summary>
    /// Prints one image as a one-page job.
    /// </summary>
    public static void print(Texture2D image, bool center = true, PrintScaleMode mode = PrintScaleMode.ScaleToFitMaintainAspectRatio)
    {
        printMultiple(new Texture2D[] { image }, center, mode);
    }

    /// <summary>
    /// Prints the images as one job, one page per image, in order: job N writes print-N-page-K.png.
    /// </summary>
    public static void printMultiple(Texture2D[] images, bool center = true, PrintScaleMode mode = PrintScaleMode.ScaleToFitMaintainAspectRatio)
    {
        if (images == null || images.Length == 0)
        {
            return;
        }
        Directory.CreateDirectory(OutputFolder);
        jobCount++;
        for (int i = 0; i < images.Length; i++)
        {
            string path = Path.Combine(OutputFolder, string.Format("print-{0}-page-{1}.png", jobCount, i + 1));
            File.WriteAllBytes(path, images[i].EncodeToPNG());
        }
        Debug.Log(string.Format("PrinterPlugin: printed {0} page(s) to {1} ({2}{3})", images.Length, OutputFolder, mode, center ? ", centered" : ""));
    }
}
