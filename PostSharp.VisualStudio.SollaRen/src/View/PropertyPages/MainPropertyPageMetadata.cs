using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ProjectSystem.VS.Properties;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Abstractions;

namespace PostSharp.VisualStudio.SollaRen.View.PropertyPages
{
    /// <summary>
    /// Metadata lists the page under the name PostSharp, last among pages (PageOrder is
    /// int.MaxValue), with settings stored per build configuration because
    /// HasConfigurationCondition is true.
    /// </summary>
    internal class MainPropertyPageMetadata : IPageMetadata
    {
        /// <summary>
        /// Gets the page name.
        /// </summary>
        public string Name => "PostSharp";

        /// <summary>
        /// Gets the page guid.
        /// </summary>
        public Guid PageGuid => new Guid( MainPropertyPage.Guid );

        /// <summary>
        /// Gets the order.
        /// </summary>
        public int PageOrder => int.MaxValue;

        /// <summary>
        /// Gets a value indicating whether the page has configuration condition.
        /// </summary>
        public bool HasConfigurationCondition => true;
    }
}
