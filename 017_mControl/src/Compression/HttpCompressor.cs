using System;
using System.Web;
using System.IO.Compression;

namespace mControl.Compression
{
    /// <summary>
    /// Module for  http - gzip/deflate - compressing htmls.Implements with  IHttpModule
    /// </summary>
    public class HttpCompressor : IHttpModule
    {
        void IHttpModule.Dispose()
        { }

        void IHttpModule.Init(HttpApplication context)
        {
            // attach context'es beginrequest to our event handler, declared further below
            context.BeginRequest += new EventHandler(context_BeginRequest);
        }

        /// <summary>
        /// Only the first matching encoding is applied. gzip wins when both are offered, and
        /// matching is by substring on the lowercased header.
        /// </summary>
        private void context_BeginRequest(object sender, EventArgs e)
        {
            // our http application context
            HttpApplication application = (HttpApplication)sender;
            // see if our client supports gzip or deflate
            string acceptable = application.Request.Headers.Get("Accept-Encoding");
            // Sometimes, a nonstandard browser doesn't sets this value, causing exception 
            //further below(it's normal).If  request doesn't specify what compression supports just bypass it
            if (acceptable == null)
            {
                return;
            }

            acceptable = acceptable.ToLower();

            // do a transform based upon acceptable type
            if (acceptable.Contains("gzip"))
            {
                // The new stream wraps the current filter, so compressed bytes still pass through
                // any filter installed earlier. The header tells the client how to decode the
                // body.
                application.Response.Filter = new GZipStream(application.Response.Filter, CompressionMode.Compress);
                application.Response.AppendHeader("Content-Encoding", "gzip");
                application.Context.Trace.Warn("GZIP Compression on");
            }
            else if (acceptable.Contains("deflate"))
            {
                application.Response.Filter = new DeflateStream(application.Response.Filter, CompressionMode.Compress);
                application.Response.AppendHeader("Content-Encoding", "deflate");
                application.Context.Trace.Warn("Deflate Compression on");
            }
        }
    }
}
