using DelWatermark;
using SpiderInterface;
using System.Collections.Generic;
using System.IO;

namespace Example
{
    /// <summary>
    /// Does the spider's part: hands each image on the command line to the plug-in, flagged.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                IFileDownloader downloader = new WatermarkRemovalDownloader();
                downloader.BeforeDownload(new RequestEntry());
                downloader.ModifyDownloadFile(new DownloadFile());
                downloader.AfterDownload("example", i, new List<string>(), Path.GetFullPath(args[i]), true);
            }
        }
    }
}
