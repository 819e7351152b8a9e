using System.Globalization;
using System.Xml;

namespace PostSharp.VisualStudio.Abstractions.Utils
{
    // ReSharper disable once InconsistentNaming
    public static class XmlElementExtensions
    {
        public static string GetElementString(this XmlElement element, string elementName)
        {
            var child = element.SelectSingleNode(elementName) as XmlElement;
            if (child == null)
            {
                return null;
            }

            return child.InnerText;
        }

        /// <summary>
        /// A missing element or text that int.TryParse rejects, parsed with the current culture,
        /// both yield defaultValue.
        /// </summary>
        public static int GetElementInt32(this XmlElement element, string elementName, int defaultValue = 0)
        {
            string s = element.GetElementString(elementName);
            int value;
            return s != null && int.TryParse(s, out value)
                ? value
                : defaultValue;
        }

        /// <summary>
        /// Sanitized this.GetPrefixOfNamespace(ns) because XPath 1.0 implementations generally reject namespace
        /// aliases containing dot (even .NET Core 2.0 XmlDocument).
        /// </summary>
        /// <param name="preferredPrefix">XmlNode.GetPrefixOfNamespace does an incremental search when preferred
        /// namespace alias is taken. We do not do this. We find an unused namespace alias.</param>
        private static string HintPrefix(string preferredPrefix, int attempt)
        {
            // Attempt 0 uses the preferred prefix unchanged; later attempts append the number, so
            // "ms" gives "ms", "ms1", "ms2" and so on.
            return attempt != 0 ? preferredPrefix + attempt.ToString(CultureInfo.InvariantCulture) : preferredPrefix;
        }

        /// <summary>
        /// Reuses any non-blank prefix already in scope for ns. Otherwise it declares the first
        /// prefix not bound on the document element and returns it.
        /// </summary>
        public static string GetPrefix(this XmlNode context, string ns, string preferredPrefix)
        {
            string prefix = context.GetPrefixOfNamespace(ns);
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                return prefix;
            }

            int nPrefixAttempts = 0;
            // Only the document element's bindings are checked, because that is where the new
            // declaration is added.
            while (!string.IsNullOrEmpty(context.OwnerDocument.DocumentElement.GetNamespaceOfPrefix(prefix = HintPrefix(preferredPrefix, nPrefixAttempts))))
            {
                ++nPrefixAttempts;
            }

            context.OwnerDocument.DocumentElement.SetAttribute("xmlns:" + prefix, ns);
            return prefix;
        }
    }
}
