// Stand-in for the spider program's plug-in interface assembly: only what the plug-in uses.
using System.Collections.Generic;

namespace SpiderInterface
{
    public interface IFileDownloader
    {
        void BeforeDownload(RequestEntry request);

        void ModifyDownloadFile(DownloadFile downloadFile);

        void AfterDownload(string jobId, int dataId, List<string> allFields, string localFile, bool imageWaterFlag);
    }

    public class RequestEntry { }

    public class DownloadFile { }
}
