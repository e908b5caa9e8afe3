// Stand-in for the online inpainting service: paints the requested rectangles white.
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace InpaintService
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string reply = "{\"status\":401,\"message\":\"invalid api key\"}";
                if (context.Request.HttpMethod == "POST" && context.Request.Headers["X-API-KEY"] == args[1])
                {
                    reply = "{\"status\":200,\"data\":{\"image\":\"" + inpaint(context.Request) + "\"}}";
                }
                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static string inpaint(HttpListenerRequest request)
        {
            StreamContent content = new StreamContent(request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            byte[] imageFile = null;
            string rectangles = "[]";
            foreach (HttpContent part in content.ReadAsMultipartAsync().Result.Contents)
            {
                string name = part.Headers.ContentDisposition.Name.Trim('"');
                if (name == "image_file")
                    imageFile = part.ReadAsByteArrayAsync().Result;
                else if (name == "rectangles")
                    rectangles = part.ReadAsStringAsync().Result;
            }
            using (Image source = Image.FromStream(new MemoryStream(imageFile)))
            using (Bitmap image = new Bitmap(source))
            using (Graphics graphics = Graphics.FromImage(image))
            using (MemoryStream output = new MemoryStream())
            {
                foreach (JToken r in JArray.Parse(rectangles))
                    graphics.FillRectangle(Brushes.White, (int)r["x"], (int)r["y"], (int)r["width"], (int)r["height"]);
                image.Save(output, source.RawFormat);
                return Convert.ToBase64String(output.ToArray());
            }
        }
    }
}
