/*
 * Fetches an XML content document for the current application version, reusing a local cache file
 * if it is less than four hours old and otherwise downloading the document and rewriting the
 * cache. Failures are swallowed: the error text goes to a log file in the temp folder and the
 * caller receives null, so callers must treat null as "no content".
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using PostSharp.Sdk.User;

namespace PostSharp.VisualStudio.Package.View.LearningHub
{
    internal static class ContentDownloader
    {
        private const string endPoint = "https://content.example/embedded/content.xml";

        /// <summary>
        /// Overwrites the log rather than appending, so only the last failure is kept; a failure to
        /// write the log is ignored so that logging can never throw out of the downloader.
        /// </summary>
        private static void SaveExceptionLog(string e)
        {
            try
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "PostSharp Content Downloader.log"), e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The version in the file name gives each application version its own cache, so one
        /// version never reads content cached by another.
        /// </summary>
        private static string GetCacheFileName()
            => Path.Combine(UserSettings.LocalApplicationDataDirectory, $"Content-{Sdk.ApplicationInfo.Version}.xml");

        public static async Task<XmlDocument?> GetContentAsync(CancellationToken cancellationToken)
        {
            try
            {
                var cacheFileName = ContentDownloader.GetCacheFileName();

                if (File.Exists(cacheFileName))
                {
                    var lastWrite = File.GetLastWriteTime(cacheFileName);

                    // For example, a file written at 09:00 is reused until 13:00; after that the
                    // download path runs.
                    if (lastWrite > DateTime.Now.AddHours(-4))
                    {
                        var doc = new XmlDocument();

                        try
                        {
                            doc.Load(cacheFileName);
                            return doc;
                        }
                        catch
                        {
                            // A cache file that fails to parse is deleted, and execution falls
                            // through to the download, which recreates it.
                            try
                            {
                                File.Delete(cacheFileName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                byte[]? bytes;
#pragma warning disable CA1031 // Ne pas intercepter les types d'exceptions générales
                try
                {
                    var webClient = new WebClient();

#pragma warning disable CA2008 // Ne pas créer de tâches sans passer un TaskScheduler
                    // Cancelling the token aborts the web request; the registration is disposed
                    // after the await, which removes the callback.
                    using (cancellationToken.Register(webClient.CancelAsync))
#pragma warning restore CA2008 // Ne pas créer de tâches sans passer un TaskScheduler
                    {
                        bytes = await webClient.DownloadDataTaskAsync(
                            new Uri($"{endPoint}?version={Sdk.ApplicationInfo.Version}"));
                    }
                }
                catch (WebException e)
                {
                    // Only WebException is handled here; other exceptions reach the outer catch,
                    // which logs them and returns null in the same way.
                    ContentDownloader.SaveExceptionLog(e.ToString());
                    return null;
                }
#pragma warning restore CA1031 // Ne pas intercepter les types d'exceptions générales

                if (bytes == null)
                {
                    ContentDownloader.SaveExceptionLog("no data");
                    return null;
                }

                try
                {
                    var document = new XmlDocument();
                    // The bytes are parsed before anything is saved, so a download that is not
                    // valid XML is never written to the cache.
                    document.Load(new MemoryStream(bytes));

                    var fileName = ContentDownloader.GetCacheFileName();
                    var directory = Path.GetDirectoryName(fileName);

                    // Save fails if the target directory is missing, so it is created first.
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    document.Save(fileName);
                    return document;
                }
                catch (Exception e)
                {
                    ContentDownloader.SaveExceptionLog(e.ToString());
                    return null;
                }
            }
            catch (Exception e)
            {
                ContentDownloader.SaveExceptionLog(e.ToString());
                return null;
            }
        }
    }
}
