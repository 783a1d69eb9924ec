using System;
using System.IO;
using System.Web;

namespace AspMap.Web
{
    /// <summary>
    /// Serves MapImageHandler.axd: <c>?image=key</c> answers the image bytes cached under that key
    /// (map and legend images), <c>?tile=id&amp;x=&amp;y=&amp;s=</c> a tile of a TileLayer.
    /// Register it in web.config under the path MapImageHandler.axd.
    /// </summary>
    public class MapImageHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;

            string key = request.QueryString["image"];
            if (!string.IsNullOrEmpty(key))
            {
                byte[] data = context.Cache[key] as byte[];
                if (data == null)
                {
                    NotFound(response);
                    return;
                }

                response.ContentType = GetContentType(key);
                response.Cache.SetCacheability(HttpCacheability.Private);
                response.OutputStream.Write(data, 0, data.Length);
                return;
            }

            if (!string.IsNullOrEmpty(request.QueryString["tile"]))
            {
                TileLayer.ServeTile(context);
                return;
            }

            NotFound(response);
        }

        /// <summary>The MIME type of an image named by its key's extension.</summary>
        private static string GetContentType(string key)
        {
            switch (Path.GetExtension(key).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                default: return "application/octet-stream";
            }
        }

        private static void NotFound(HttpResponse response)
        {
            response.StatusCode = 404;
            response.ContentType = "text/plain";
            response.Write("Not found");
        }
    }
}
