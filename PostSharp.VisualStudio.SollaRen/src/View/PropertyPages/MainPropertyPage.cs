/*
 * Declares a project property page that shows a new MainPropertyPane and is identified by a fixed
 * GUID, which the page metadata also reads.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.View.PropertyPages;

namespace PostSharp.VisualStudio.SollaRen.View.PropertyPages
{
    [Guid(MainPropertyPage.Guid)]
    [ThreadAffine]
    [Aggregatable]
    public class MainPropertyPage : ProjectPropertyPage
    {
        /// <summary>
        /// The class's Guid attribute and MainPropertyPageMetadata.PageGuid both read this
        /// constant.
        /// </summary>
        public const string Guid = "DD6B15C8-CFBA-4B35-B3EE-6D135DF7E94D";

        public MainPropertyPage() : base( new MainPropertyPane() )
        {
        }
    }
}
