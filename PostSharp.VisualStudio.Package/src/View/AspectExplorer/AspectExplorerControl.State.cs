/*
 * Declares the control's per-instance state fields and a set of read-only properties. Each
 * property is an expression body that calls a method of the class on every read, so none of these
 * values is cached here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Package.View.AspectExplorer;

public sealed partial class AspectExplorerControl : UserControl, IDisposable
{
    private CodeTreeViewModel aspectTree;

    private CodeTreeNodeViewModel lastSelectedNode;

    /// <summary>
    /// Starts true, so the control counts as subscribed from construction on, before any code
    /// changes it.
    /// </summary>
    private bool isSubscribed = true;

    private bool hasPendingRefresh;

    /// <summary>
    /// Recomputed on each access rather than stored, like the other properties below.
    /// </summary>
    public string NoAspectText => this.GetAspectStatusMessage();
    
    public string NoAspectInstancesText => this.GetAffectedDeclarationsMessage();

    private ISolutionInfo Solution => this.GetSolutionInfo();

    public ICollection<DeclarationInfo> SelectedDeclarations => this.GetSelectedDeclarations();

    public string RefreshingReason => this.GetWorkspaceStatusReason();

    private IWorkspaceInfo currentWorkspace;

    private bool aspectsAvailable;
}
