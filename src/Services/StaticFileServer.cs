/*
 * Serves the web app's built files from WebApp/Dist under the application's base directory through
 * a local HttpListener. Start sets the shared static state and runs Listen in the background;
 * Close cancels and stops it and needs Start to have run first. Listen answers requests one at a
 * time, sending extensionless paths to index.html, confining reads to that root through
 * GetRequestedWebAppFile and allowing only the extensions in MimeMapping.
 */
using Photino.NET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace VCCApp.Services
{
    public class StaticFileServer
    {
        private static HttpListener Listener;
        private static CancellationToken Token;
        private static CancellationTokenSource TokenSource;
        private static String WebAssetsRoot;

        public static Boolean Start(String httpListenerPrefix)
        {
            WebAssetsRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebApp", "Dist");
            TokenSource = new CancellationTokenSource();
            Token = TokenSource.Token;

            try
            {
                Listener = new HttpListener();
                Listener.Prefixes.Add(httpListenerPrefix);
                Listener.Start();

                if (Listener.IsListening)
                {
                    // Listen runs on the thread pool so Start returns at once; true means only
                    // that the listener started.
                    Task.Run(() => Listen().ConfigureAwait(false), Token);
                    return true;
                }
            }
            catch (System.Exception)
            {
            }

            // Any exception from adding the prefix or starting the listener is swallowed and ends
            // here.
            return false;
        }
        private static async Task Listen()
        {
            while (!Token.IsCancellationRequested)
            {
                var context = await Listener.GetContextAsync();
                if (!context.Request.IsLocal)
                {
                    await context.Response.OutputStream.FlushAsync(Token);
                    context.Response.Close();
                    continue;
                }

                if (context.Request.Url == null)
                {
                    await context.Response.OutputStream.FlushAsync(Token);
                    context.Response.Close();
                    continue;
                }

                var filePath = context.Request.Url.AbsolutePath;
                var extension = Path.GetExtension(filePath);
                // A path with no extension, such as /projects/list, is served as index.html, so
                // client-side routes still load the app.
                if (string.IsNullOrWhiteSpace(extension))
                {
                    filePath = "/index.html";
                    extension = ".html";
                }

                // Dropping the leading slash matters because Path.Combine returns a rooted second
                // argument as is and would ignore WebAssetsRoot; for /assets/app.js this yields
                // WebAssetsRoot/assets/app.js.
                var requestedFilePath = Path.Combine(WebAssetsRoot, filePath.Substring(1));
                var targetFile = GetRequestedWebAppFile(requestedFilePath);
                try
                {
                    // Unknown extensions get 400 even when the file exists; continue still runs
                    // the finally block, so a stream opened above is disposed.
                    if (!MimeMapping.ContainsKey(extension))
                    {
                        context.Response.StatusCode = 400;
                        await context.Response.OutputStream.FlushAsync(Token);
                        context.Response.Close();
                        continue;
                    }

                    if (targetFile == null)
                    {
                        context.Response.StatusCode = 404;
                        await context.Response.OutputStream.FlushAsync(Token);
                        context.Response.Close();
                        continue;
                    }

                    context.Response.ContentType = MimeMapping[extension];
                    context.Response.StatusCode = 200;
                    context.Response.ContentLength64 = targetFile.Length;
                    await targetFile.CopyToAsync(context.Response.OutputStream, Token);
                }
                finally
                {
                    if (targetFile != null)
                        await targetFile.DisposeAsync();
                }

                await context.Response.OutputStream.FlushAsync(Token);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Null when the path leaves the web assets folder or names no file.
        /// </summary>
        private static FileStream GetRequestedWebAppFile(String path)
        {
            // GetFullPath resolves .. segments first, so a path is judged by where it really
            // lands; the added separator keeps a sibling folder such as Dist2 from passing the
            // prefix test.
            var fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(WebAssetsRoot + Path.DirectorySeparatorChar) || !File.Exists(fullPath))
                return null;
            return File.OpenRead(fullPath);
        }

        public static void Close()
        {
            // Cancelling first makes the loop condition false and cancels flushes and copies that
            // take the token.
            TokenSource.Cancel();
            Listener.Stop();
            Listener.Close();
        }

        ~StaticFileServer()
        {
            if (Listener.IsListening)
            {
                Close();
            }
        }

        /// <summary>
        /// Acts as an allow-list of eight extensions; keys use the default case-sensitive comparer,
        /// so a .PNG request gets 400.
        /// </summary>
        private static Dictionary<String, String> MimeMapping = new Dictionary<String, String>()
        {
            { ".png", "image/png" },
            { ".ico", "image/x-icon" },
            { ".json", "application/json" },
            { ".html", "text/html" },
            { ".css", "text/css" },
            { ".map", "application/json" },
            { ".js", "application/x-javascript" },
            { ".svg", "image/svg+xml" }
        };
    }
}
