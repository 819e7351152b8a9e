/*
 * Adds the bundled XSD files to the Visual Studio XML editor's schema list for one text view, then
 * confirms they stayed there. The constructor starts a one-shot timer only when the schema string
 * is non-empty. Each tick reaches the editor's document properties by reflection and reads the
 * Schemas value. If any bundled file name is missing, the tick appends the quoted paths and
 * re-arms the timer with a longer interval. It stops when the view closes, when every name is
 * found, or once the interval reaches the limit.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using IVsTextView = Microsoft.VisualStudio.TextManager.Interop.IVsTextView;

namespace PostSharp.VisualStudio.Package.Utils
{
    [Immutable]
    internal class XmlSchemaLoader
    {
        /// <summary>
        /// Retry stops once the interval reaches this many milliseconds; starting at 200 and adding
        /// 1000 per tick, the timer is re-armed 300 times (last interval 300200 ms) before the
        /// warning.
        /// </summary>
        private const double MaxRetryIntervalMilliseconds = 300000;
        private const double RetryIntervalMilliseconds = 1000;

        /// <summary>
        /// Quoted paths joined by spaces, built from _xsdFiles on first use; with PublicationOnly,
        /// threads racing here may each run the factory, but only one result is kept.
        /// </summary>
        private static readonly Lazy<string> _postSharpSchemas = new Lazy<string>(CreateSchemas, LazyThreadSafetyMode.PublicationOnly);
        private static readonly Lazy<string[]> _xsdFiles = new Lazy<string[]>(GetXsdFiles, LazyThreadSafetyMode.PublicationOnly);

        [Reference]
        private readonly System.Timers.Timer _retryTimer;

        [Reference]
        private readonly IVsTextView _textViewAdapter;

        [Reference]
        private readonly ITextView _wpfTextView;

        public XmlSchemaLoader(IVsTextView textViewAdapter, ITextView wpfTextView)
        {
            _textViewAdapter = textViewAdapter;
            _wpfTextView = wpfTextView;

            if (!string.IsNullOrEmpty(_postSharpSchemas.Value))
            {
                // AutoReset is false, so each Start yields a single Elapsed callback; with no
                // SynchronizingObject set, that callback runs on a thread-pool thread. The timer
                // exists only on this branch, which the callback relies on.
                _retryTimer = new System.Timers.Timer(200);
                TraceUtility.TraceInformation("Scheduling XmlSchemaLoader.TryAddSchema after {0} ms.", _retryTimer.Interval);
                _retryTimer.Elapsed += OnTimerElapsed;
                _retryTimer.AutoReset = false;
                _retryTimer.Enabled = true;
                _retryTimer.Start();
            }
            else
            {
                TraceUtility.TraceInformation("Cannot add XSD schema, no XSD files found.");
            }
        }

        private void OnTimerElapsed ( object sender, ElapsedEventArgs e )
        {
            // A closed view ends the chain without re-arming, so the timer stops firing.
            if ( _wpfTextView.IsClosed )
            {
                TraceUtility.TraceInformation("Cannot add XSD schema, view was closed.");
                return;
            }

            if ( !ContainsAllSchemaFiles() )
            {
                // The check can fail because GetSchemaProperty failed, not only because names are
                // absent; in that case AddSchema returns without writing and the loop still
                // retries.
                AddSchema();

                if (_retryTimer.Interval < MaxRetryIntervalMilliseconds)
                {
                    TraceUtility.TraceInformation("Scheduling XSD schema re-check, retry interval is {0} ms.", _retryTimer.Interval);
                    // reschedule - the token list may be regenerated later in the view's lifetime
                    // Each retry waits one interval more, until the limit ends the chain.
                    _retryTimer.Interval += RetryIntervalMilliseconds;
                    _retryTimer.Start();
                    return;
                }
                TraceUtility.TraceWarning("Cannot make sure that XSD schema was added, retry count exceeded the limit.");
                return;
            }

            TraceUtility.TraceInformation("XSD schema already added successfuly.");
        }

        #region Private Methods

        /// <summary>
        /// Reads the editor's current Schemas value. A reflection failure or an empty value counts
        /// as "not all present".
        /// </summary>
        private bool ContainsAllSchemaFiles()
        {
            object xmlDocumentProperties;
            PropertyInfo schemaPropertyInfo;

            if (!GetSchemaProperty(out xmlDocumentProperties, out schemaPropertyInfo))
            {
                return false;
            }

            var currentValue = schemaPropertyInfo.GetValue(xmlDocumentProperties) as string;

            return !string.IsNullOrEmpty(currentValue) && ContainsAllSchemaFiles(currentValue);
        }

        private void AddSchema()
        {
            object xmlDocumentProperties;
            PropertyInfo schemaPropertyInfo;

            if (!GetSchemaProperty(out xmlDocumentProperties, out schemaPropertyInfo))
            {
                return;
            }

            var currentValue = schemaPropertyInfo.GetValue(xmlDocumentProperties) as string;

            if (currentValue != null)
            {
                // The appended text always starts with a space, so an existing empty string
                // becomes a leading space followed by the quoted paths.
                currentValue = string.Concat(currentValue, " " + _postSharpSchemas.Value);
            }
            else
            {
                currentValue = _postSharpSchemas.Value;
            }

            // The whole combined string is written back; nothing already in the list is removed or
            // deduplicated.
            schemaPropertyInfo.SetValue(xmlDocumentProperties, currentValue);
        }

        /// <summary>
        /// Walks a private reflection chain: the adapter's non-public _languageContextProvider
        /// field, then its public GetProperties(view) method, then the Schemas property of the
        /// result. Any missing link logs a warning and returns false, leaving both outputs null.
        /// </summary>
        private bool GetSchemaProperty(out object xmlDocumentProperties, out PropertyInfo schemaPropertyInfo)
        {
            xmlDocumentProperties = null;
            schemaPropertyInfo = null;
            
            var viewType = _textViewAdapter.GetType();
            var contextProviderField = viewType.GetField("_languageContextProvider", BindingFlags.NonPublic | BindingFlags.Instance);

            if (contextProviderField == null)
            {
                TraceUtility.TraceWarning("Cannot get FieldInfo for _languageContextProvider in type {0}", viewType.FullName);
                return false;
            }

            var contextProvider = contextProviderField.GetValue(_textViewAdapter);
            if (contextProvider == null)
            {
                TraceUtility.TraceWarning("_languageContextProvider value is null");
                return false;
            }

            var propertiesMethod = contextProvider.GetType().GetMethod("GetProperties", BindingFlags.Public | BindingFlags.Instance);
            if (propertiesMethod == null)
            {
                TraceUtility.TraceWarning("Cannot get MethodInfo for GetProperties in type {0}", contextProvider.GetType().FullName);
                return false;
            }

            // The view adapter itself is passed as the single argument, so the properties returned
            // belong to this view's document.
            xmlDocumentProperties = propertiesMethod.Invoke(contextProvider, new object[] { _textViewAdapter });
            if (xmlDocumentProperties == null)
            {
                TraceUtility.TraceWarning("GetProperties returned null");
                return false;
            }

            schemaPropertyInfo = xmlDocumentProperties.GetType().GetProperty("Schemas", BindingFlags.Public | BindingFlags.Instance);
            if (schemaPropertyInfo == null)
            {
                TraceUtility.TraceWarning("Cannot get PropertyInfo for Schemas in type {0}", xmlDocumentProperties.GetType().FullName);
                return false;
            }

            return true;
        }

        private static bool ContainsAllSchemaFiles (string schemasValue)
        {
            // Only file names are matched, as ordinal substrings. For example, the path
            // C:\pkg\XmlSchemas\a.xsd is found if "a.xsd" appears anywhere in the value. The list
            // is non-null here, because the timer only exists when the schema string is non-empty.
            return _xsdFiles.Value.Select(Path.GetFileName).Where(fileName => !string.IsNullOrEmpty(fileName)).All(schemasValue.Contains);
        }

        private static string CreateSchemas ()
        {
            // A null file list yields null. An empty list yields an empty string. Either way the
            // constructor skips the timer.
            if (_xsdFiles.Value == null)
            {
                return null;
            }

            StringBuilder stringBuilder = new StringBuilder(1024);
            foreach (string schemaFile in _xsdFiles.Value)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(' ');
                }
                // Each path is wrapped in double quotes, so paths with spaces stay one entry in
                // the space-separated list.
                stringBuilder.Append('"');
                stringBuilder.Append(schemaFile);
                stringBuilder.Append('"');
            }

            return stringBuilder.ToString();
        }


        private static string[] GetXsdFiles ()
        {
            try
            {
                // Schemas are looked up beside the assembly that defines XmlSchemaLoaderFactory,
                // in its XmlSchemas subfolder.
                string basePath = Path.GetDirectoryName(typeof (XmlSchemaLoaderFactory).Assembly.Location);
                if (string.IsNullOrEmpty(basePath))
                {
                    TraceUtility.TraceWarning("Cannot find XSD files: Location of current assembly is null or empty");
                    return null;
                }
                var xsdFolderPath = Path.Combine(basePath, "XmlSchemas");

                if (!Directory.Exists(xsdFolderPath))
                {
                    TraceUtility.TraceWarning("Cannot find XSD files: {0} directory doesn't exist.", xsdFolderPath);
                    // not supposed to happen, as we are providing our own XSD files
                    return null;
                }

                // Every file in the folder is returned, without filtering by extension.
                return Directory.GetFiles(xsdFolderPath);
            }
                // not supposed to happen, as we are providing our own XSD files
            catch (IOException ex)
            {
                // Access failures are logged and turned into null, so schema loading is simply
                // skipped rather than failing the view.
                TraceUtility.TraceError("Cannot find XSD files: {0}", ex);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                TraceUtility.TraceError("Cannot find XSD files: {0}", ex);
                return null;
            }
        }

        #endregion
    }
}
