/*
 * Drives the plug-in's AfterDownload against a local HttpListener that plays the inpainting
 * service, capturing each multipart request and answering with a chosen reply. The listener, the
 * pending context task and the captured parts are shared across calls to download, so the listener
 * must be started before the first call. The config file contents, the flag and the reply vary
 * between calls to check when the plug-in posts and when it writes the cleaned file.
 */
using DelWatermark;
using SpiderInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class WatermarkRemovalDownloaderTests
{
    HttpListener listener = new HttpListener();
    /// <summary>
    /// Stays set when the plug-in sent nothing, so the next download reuses the same outstanding
    /// GetContextAsync instead of starting a second one.
    /// </summary>
    Task<HttpListenerContext> pending;
    Dictionary<string, string> parts = new Dictionary<string, string>();

    // Hands one download to the plug-in while the listener answers reply; true when it posted.
    bool download(IFileDownloader downloader, string file, bool flag, string reply)
    {
        pending = pending ?? listener.GetContextAsync();
        Task done = Task.Run(() => downloader.AfterDownload("job", 1, new List<string>(), file, flag));
        // Index 1 means AfterDownload returned before any request arrived, so nothing was posted.
        if (Task.WaitAny(pending, done) == 1)
            return false;
        HttpListenerRequest request = pending.Result.Request;
        parts["X-API-KEY"] = request.Headers["X-API-KEY"];
        StreamContent content = new StreamContent(request.InputStream);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
        foreach (HttpContent part in content.ReadAsMultipartAsync().Result.Contents)
            parts[part.Headers.ContentDisposition.Name.Trim('"')] = Encoding.GetEncoding(28591).GetString(part.ReadAsByteArrayAsync().Result);
        byte[] body = Encoding.UTF8.GetBytes(reply);
        pending.Result.Response.OutputStream.Write(body, 0, body.Length);
        pending.Result.Response.Close();
        // Cleared only after answering, so the next call listens for a new request.
        pending = null;
        // Waits for the plug-in to finish handling the reply before the caller checks the output
        // file.
        done.Wait();
        return true;
    }

    [Fact]
    public void FlaggedImageIsCleanedWithTheConfiguredKeyAndRegions()
    {
        string config = AppDomain.CurrentDomain.BaseDirectory + "DelWatermark.txt";
        string regions = "[{\"x\":0,\"y\":0,\"width\":100,\"height\":40}]";
        File.WriteAllText(config, "key1#" + regions + "#");
        Environment.SetEnvironmentVariable("DELWATERMARK_URL", "http://127.0.0.1:8932/api/inpaint");
        listener.Prefixes.Add("http://127.0.0.1:8932/");
        listener.Start();
        IFileDownloader downloader = new WatermarkRemovalDownloader();
        // The cleaned copy is expected beside the input with "_1" before the extension, matching
        // the dataId of 1 that download passes.
        string file = Path.GetTempFileName(), outFile = file.Replace(".tmp", "_1.tmp");
        File.WriteAllText(file, "original");
        string image = "\"image\":\"" + Convert.ToBase64String(Encoding.ASCII.GetBytes("cleaned")) + "\"";

        // A malformed file sends nothing; once it is fixed the next download goes through.
        Assert.False(download(downloader, file, true, image));
        Assert.False(File.Exists(outFile));
        File.WriteAllText(config, "key1#" + regions);
        Assert.True(download(downloader, file, true, "{\"status\":200,\"data\":{" + image + "}}"));
        Assert.Equal(new[] { "key1", "original", "1", regions, "2" }, new[] { parts["X-API-KEY"], parts["image_file"], parts["sync"], parts["rectangles"], parts["return_type"] });
        Assert.Equal("cleaned", File.ReadAllText(outFile));
        Assert.Equal("original", File.ReadAllText(file));

        // An unflagged image, and a reply with no image, write nothing.
        File.Delete(outFile);
        Assert.False(download(downloader, file, false, image));
        Assert.True(download(downloader, file, true, "{\"status\":401,\"message\":\"wrong key\"}"));
        Assert.False(File.Exists(outFile));

        // A reply that starts with the image key is still read.
        Assert.True(download(downloader, file, true, image));
        Assert.Equal("cleaned", File.ReadAllText(outFile));
    }
}
