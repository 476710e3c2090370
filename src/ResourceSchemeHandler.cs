/*
 * Custom scheme handlers that serve PNG images. Res URLs name a bitmap held by the resource
 * manager, and bkg URLs return the bitmap kept in ScreenCache. Each factory creates a new handler
 * per request. The handler fills its Stream and returns Continue, or returns Cancel if loading or
 * encoding throws.
 */
using BWSmartClientCore;
using CefSharp;
using System;
using System.Drawing.Imaging;
using System.IO;

namespace JalnoVio
{
    public class ResourceSchemeHandler : ResourceHandler
    {
        public ResourceSchemeHandler() : base("image/png", null, false, null)
        { }

        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            Uri uri = new Uri(request.Url);
            string path = uri.Authority;
            try
            {
                var bmp = BWResourceManager.getResource<System.Drawing.Bitmap>(path);
                this.Stream = new MemoryStream();
                bmp.Save(this.Stream, ImageFormat.Png);
                // Save leaves the position at the end of the stream; rewinding lets the response
                // be read from the first byte.
                this.Stream.Position = 0;
                return CefReturnValue.Continue;
            }
            catch (Exception)
            {
                return CefReturnValue.Cancel;
            }
        }
    }

    public class ResourceSchemeHandlerFactory : ISchemeHandlerFactory
    {
        public const string SchemeName = "res";

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            return new ResourceSchemeHandler();
        }
    }

    public class BackgroundSchemeHandler : ResourceHandler
    {
        public BackgroundSchemeHandler() : base("image/png", null, false, null)
        { }

        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            try
            {
                this.Stream = new MemoryStream();
                ScreenCache.Blt.Save(this.Stream, ImageFormat.Png);
                this.Stream.Position = 0;
                return CefReturnValue.Continue;
            }
            catch (Exception)
            {
                return CefReturnValue.Cancel;
            }
        }
    }

    public class BackgroundSchemeHandlerFactory : ISchemeHandlerFactory
    {
        public const string SchemeName = "bkg";

        public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
        {
            return new BackgroundSchemeHandler();
        }
    }
    /// <summary>
    /// Holds the bitmap served for bkg URLs. When none is set, Blt returns a shared 1x1 bitmap, so
    /// callers never receive null. The setter and set() assign the same field, and clear() returns
    /// to the placeholder.
    /// </summary>
    public static class ScreenCache
    {
        private static System.Drawing.Bitmap _blt;
        private static System.Drawing.Bitmap _defBlt = new System.Drawing.Bitmap(1, 1);
        public static System.Drawing.Bitmap Blt
        {
            get
            {
                return _blt != null ? _blt : _defBlt;
            }
            set { _blt = value; }
        }

        public static void clear()
        {
            _blt = null;
        }

        public static void set(System.Drawing.Bitmap bmp)
        {
            _blt = bmp;
        }
    }
}
