#pragma warning disable CS1591

namespace PostSharp.VisualStudio.Package.View.LearningHub
{
    /// <summary>
    /// LearningHubControl
    /// </summary>
    [global::PostSharp.Extensibility.HasInheritedAttributeAttribute(new long[0])]
    [global::PostSharp.Patterns.Threading.ThreadAffineAttribute(AttributeId = -3866675270366756486L, AttributePriority = 0x10000000)]
    [global::PostSharp.Aspects.Internals.HasOnInstanceConstructedAttribute()]
    public partial class LearningHubControl : global::System.Windows.Controls.UserControl, global::System.Windows.Markup.IComponentConnector, global::System.Windows.Markup.IStyleConnector, global::PostSharp.Patterns.Model.IAttachable, global::PostSharp.Patterns.Threading.IThreadAware, global::PostSharp.Patterns.Threading.IThreadAwareImplementationProvider, global::PostSharp.Patterns.DynamicAdvising.IQueryInterface
    {
        [global::PostSharp.Patterns.Model.ReferenceAttribute()]
        private LearningHubViewModel _viewModel;
        private global::PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncRef<global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions> _optionsRef;

        /// <summary>Gets or sets the value of the <see cref="_optionsRef"/> field. For internal use only.</summary>
        private global::PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncRef<global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions> OptionsRef { get { global::PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncRef<global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions> _result = default; ((global::PostSharp.VisualStudio.Abstractions.DependencyInjection.ImportBaseAttribute) global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.OwnImport).OnGetAsyncValue<global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions>(this, global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl.OptionsRefLocationBinding.singleton, out _result); return _result; } set {  this.SetOptionsRefValue(value); } }
        private global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions _options;
        private readonly global::PostSharp.VisualStudio.Abstractions.Threading.QuietPeriodTimer _refreshTimer;
        private bool _contentLoaded;

        private void StartDownloadingContent()
        {
            ContentDownloader.GetContentAsync(
                    PostSharp.Settings.ApplicationClosingCancellation.Token)
                .ContinueWith(this.OnContentAvailableAsync, PostSharp.Settings.ApplicationClosingCancellation.Token,
                    global::System.Threading.Tasks.TaskContinuationOptions.None,
                    global::System.Threading.Tasks.TaskScheduler.Current);
        }

        private void OnRefreshTimerOnTick(object o, global::System.EventArgs eventArgs)
        {
            {
                global::PostSharp.Aspects.Internals.MethodInterceptionArgsImpl _aspectArgs = new global::PostSharp.Aspects.Internals.MethodInterceptionArgsImpl((this), new global::PostSharp.Aspects.Internals.Arguments<object, global::System.EventArgs> { Arg0 = o, Arg1 = eventArgs }) { DeclarationIdentifier = new global::PostSharp.Reflection.DeclarationIdentifier( -3866675270362071036L) };
                ((global::PostSharp.Aspects.MethodInterceptionArgs) _aspectArgs).Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.RefreshTimerTickMethod;
                _aspectArgs.TypedBinding = global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl.RefreshTimerTickBinding.singleton;
                global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.DispatchToVsThreadOne.OnInvoke((global::PostSharp.Aspects.MethodInterceptionArgs) _aspectArgs);
                
            }
        }

        private async global::System.Threading.Tasks.Task OnContentAvailableAsync(
            global::System.Threading.Tasks.Task<global::System.Xml.XmlDocument> task)
        {
            {
                global::PostSharp.Aspects.Internals.AsyncMethodInterceptionArgsImpl _aspectArgs = new global::PostSharp.Aspects.Internals.AsyncMethodInterceptionArgsImpl((this), new global::PostSharp.Aspects.Internals.Arguments<global::System.Threading.Tasks.Task<global::System.Xml.XmlDocument>> { Arg0 = task }) { DeclarationIdentifier = new global::PostSharp.Reflection.DeclarationIdentifier( -3866675270362071035L) };
                ((global::PostSharp.Aspects.MethodInterceptionArgs) _aspectArgs).Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.ContentAvailableMethod;
                _aspectArgs.TypedBinding = global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl.ContentLoadingAsyncBinding.singleton;
                await global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.DispatchToVsThreadTwo.OnInvokeAsync((global::PostSharp.Aspects.MethodInterceptionArgs) _aspectArgs);
                
            }
        }

        private void OnViewModelPropertyChanged(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == nameof(this.Title))
                {
                    this.TitleChanged?.Invoke();
                }
            }
            catch (global::System.Exception ex)
            {
                global::PostSharp.Aspects.MethodExecutionArgs _aspectArgs = new global::PostSharp.Aspects.MethodExecutionArgs(null, null);
                _aspectArgs.Method = _aspectArgs.Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.ViewModelChangedMethod;
                _aspectArgs.Exception = ex;
                global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.ThirdExceptionHandler.OnException(_aspectArgs);
                switch (_aspectArgs.FlowBehavior)
                {
                    case global::PostSharp.Aspects.FlowBehavior.Default: throw;
                    case global::PostSharp.Aspects.FlowBehavior.Return: 
                    case global::PostSharp.Aspects.FlowBehavior.Continue: _aspectArgs.Exception = null; return;
                    case global::PostSharp.Aspects.FlowBehavior.ThrowException: throw _aspectArgs.Exception;
                    default: throw;
                }
                
            }
        }

        /// <inheritdoc />
        public event global::System.Action TitleChanged;

        /// <inheritdoc />
        public string Title => this._viewModel?.Title ?? "Aspect Learning Hub";

        private global::PostSharp.VisualStudio.Package.Services.Configuration.LearningHubProduct Product
            => this._options?.Product ?? global::PostSharp.VisualStudio.Package.Services.Configuration.LearningHubProduct
                .None;

        private void OnOptionsChanged(object sender, global::System.EventArgs e)
        {
            {
                global::PostSharp.Aspects.Internals.MethodInterceptionArgsImpl _aspectArgs = new global::PostSharp.Aspects.Internals.MethodInterceptionArgsImpl((this), new global::PostSharp.Aspects.Internals.Arguments<object, global::System.EventArgs> { Arg0 = sender, Arg1 = e }) { DeclarationIdentifier = new global::PostSharp.Reflection.DeclarationIdentifier( -3866675270362071029L) };
                ((global::PostSharp.Aspects.MethodInterceptionArgs) _aspectArgs).Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.OptionsChangedMethod;
                _aspectArgs.TypedBinding = global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl.OptionsChangedBinding.singleton;
                global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.DispatchToVsThreadThree.OnInvoke((global::PostSharp.Aspects.MethodInterceptionArgs) _aspectArgs);
                
            }
        }

        private void OnContentHyperlinkClick(object sender, global::System.Windows.RoutedEventArgs e)
        {
            try
            {
                LearningItemViewModel viewModel = (LearningItemViewModel) ((global::System.Windows.Documents.Hyperlink) sender).DataContext;

                Settings.Utilities.WebBrowser.OpenUrl(viewModel.Url, utmMedium: "Learn");
                global::PostSharp.Settings.Abstractions.SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage("Learn.Content.Click");

                viewModel.IsRead = true;
            }
            catch (global::System.Exception ex)
            {
                global::PostSharp.Aspects.MethodExecutionArgs _aspectArgs = new global::PostSharp.Aspects.MethodExecutionArgs(null, null);
                _aspectArgs.Method = _aspectArgs.Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.ContentHyperlinkClickMethod;
                _aspectArgs.Exception = ex;
                global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.FifthExceptionHandler.OnException(_aspectArgs);
                switch (_aspectArgs.FlowBehavior)
                {
                    case global::PostSharp.Aspects.FlowBehavior.Default: throw;
                    case global::PostSharp.Aspects.FlowBehavior.Return: 
                    case global::PostSharp.Aspects.FlowBehavior.Continue: _aspectArgs.Exception = null; return;
                    case global::PostSharp.Aspects.FlowBehavior.ThrowException: throw _aspectArgs.Exception;
                    default: throw;
                }
                
            }
        }

        private void ToggleShowAllItems(object sender, global::System.Windows.RoutedEventArgs e)
        {
            if (this._viewModel != null)
            {
                this._viewModel.ShowAllItems = !this._viewModel.ShowAllItems;
            }
        }

        private void OnDocumentationHyperlinkClicked(object sender, global::System.Windows.RoutedEventArgs e)
        {
            try
            {
                Settings.Utilities.WebBrowser.OpenUrl(
                    this.Product == Services.Configuration.LearningHubProduct.PostSharp
                        ? Links.PostSharpDocumentation
                        : Links.MetalamaDocumentation, utmMedium: "Learn");
                global::PostSharp.Settings.Abstractions.SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage(
                    "Learn.Documentation.Click");
            }
            catch (global::System.Exception ex)
            {
                global::PostSharp.Aspects.MethodExecutionArgs _aspectArgs = new global::PostSharp.Aspects.MethodExecutionArgs(null, null);
                _aspectArgs.Method = _aspectArgs.Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.DocumentationLinkClickedMethod;
                _aspectArgs.Exception = ex;
                global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.SixthExceptionHandler.OnException(_aspectArgs);
                switch (_aspectArgs.FlowBehavior)
                {
                    case global::PostSharp.Aspects.FlowBehavior.Default: throw;
                    case global::PostSharp.Aspects.FlowBehavior.Return: 
                    case global::PostSharp.Aspects.FlowBehavior.Continue: _aspectArgs.Exception = null; return;
                    case global::PostSharp.Aspects.FlowBehavior.ThrowException: throw _aspectArgs.Exception;
                    default: throw;
                }
                
            }
        }

        private void OnExamplesHyperlinkClicked(object sender, global::System.Windows.RoutedEventArgs e)
        {
            try
            {
                Settings.Utilities.WebBrowser.OpenUrl(
                    this.Product == Services.Configuration.LearningHubProduct.PostSharp
                        ? Links.PostSharpSamples
                        : Links.MetalamaSamples, utmMedium: "Learn");
                global::PostSharp.Settings.Abstractions.SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage(
                    "Learn.Samples.Click");
            }
            catch (global::System.Exception ex)
            {
                global::PostSharp.Aspects.MethodExecutionArgs _aspectArgs = new global::PostSharp.Aspects.MethodExecutionArgs(null, null);
                _aspectArgs.Method = _aspectArgs.Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.ExamplesLinkClickedMethod;
                _aspectArgs.Exception = ex;
                global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.SeventhExceptionHandler.OnException(_aspectArgs);
                switch (_aspectArgs.FlowBehavior)
                {
                    case global::PostSharp.Aspects.FlowBehavior.Default: throw;
                    case global::PostSharp.Aspects.FlowBehavior.Return: 
                    case global::PostSharp.Aspects.FlowBehavior.Continue: _aspectArgs.Exception = null; return;
                    case global::PostSharp.Aspects.FlowBehavior.ThrowException: throw _aspectArgs.Exception;
                    default: throw;
                }
                
            }
        }

        private void OnScreencastsHyperlinkClicked(object sender, global::System.Windows.RoutedEventArgs e)
        {
            try
            {
                Settings.Utilities.WebBrowser.OpenUrl(
                    this.Product == Services.Configuration.LearningHubProduct.PostSharp
                        ? Links.PostSharpScreencasts
                        : Links.MetalamaScreencasts, utmMedium: "Learn");
                global::PostSharp.Settings.Abstractions.SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage(
                    "Learn.Screencasts.Click");
            }
            catch (global::System.Exception ex)
            {
                global::PostSharp.Aspects.MethodExecutionArgs _aspectArgs = new global::PostSharp.Aspects.MethodExecutionArgs(null, null);
                _aspectArgs.Method = _aspectArgs.Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.ScreencastsLinkClickedMethod;
                _aspectArgs.Exception = ex;
                global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.EighthExceptionHandler.OnException(_aspectArgs);
                switch (_aspectArgs.FlowBehavior)
                {
                    case global::PostSharp.Aspects.FlowBehavior.Default: throw;
                    case global::PostSharp.Aspects.FlowBehavior.Return: 
                    case global::PostSharp.Aspects.FlowBehavior.Continue: _aspectArgs.Exception = null; return;
                    case global::PostSharp.Aspects.FlowBehavior.ThrowException: throw _aspectArgs.Exception;
                    default: throw;
                }
                
            }
        }

        private void OnCustomizeHyperlinkClicked(object sender, global::System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (this._viewModel != null)
                {
                    var window = new AreasOfInterestDialog { Owner = global::System.Windows.Application.Current.MainWindow };

                    if (window.ShowDialog().GetValueOrDefault())
                    {
                        this._viewModel.Refresh();
                    }
                }
            }
            catch (global::System.Exception ex)
            {
                global::PostSharp.Aspects.MethodExecutionArgs _aspectArgs = new global::PostSharp.Aspects.MethodExecutionArgs(null, null);
                _aspectArgs.Method = _aspectArgs.Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.CustomizeLinkClickedMethod;
                _aspectArgs.Exception = ex;
                global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.PerfMonitorIgnoringHandler.OnException(_aspectArgs);
                switch (_aspectArgs.FlowBehavior)
                {
                    case global::PostSharp.Aspects.FlowBehavior.Default: throw;
                    case global::PostSharp.Aspects.FlowBehavior.Return: 
                    case global::PostSharp.Aspects.FlowBehavior.Continue: _aspectArgs.Exception = null; return;
                    case global::PostSharp.Aspects.FlowBehavior.ThrowException: throw _aspectArgs.Exception;
                    default: throw;
                }
                
            }
        }

        private void OnRetryDownloadingContentClicked(object sender, global::System.Windows.RoutedEventArgs e)
        {
            try
            {
                this.StartDownloadingContent();
            }
            catch (global::System.Exception ex)
            {
                global::PostSharp.Aspects.MethodExecutionArgs _aspectArgs = new global::PostSharp.Aspects.MethodExecutionArgs(null, null);
                _aspectArgs.Method = _aspectArgs.Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.RetryDownloadClickedMethod;
                _aspectArgs.Exception = ex;
                global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.NinthExceptionHandler.OnException(_aspectArgs);
                switch (_aspectArgs.FlowBehavior)
                {
                    case global::PostSharp.Aspects.FlowBehavior.Default: throw;
                    case global::PostSharp.Aspects.FlowBehavior.Return: 
                    case global::PostSharp.Aspects.FlowBehavior.Continue: _aspectArgs.Exception = null; return;
                    case global::PostSharp.Aspects.FlowBehavior.ThrowException: throw _aspectArgs.Exception;
                    default: throw;
                }
                
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "6.0.36.0")]
        public void InitializeComponent()
        {
            if ( this._contentLoaded )
            {
                return;
            }
            this._contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PostSharp.VisualStudio.Package;V2026.0.2.0;component/view/learninghub/learninghubcontrol.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "6.0.36.0")]
    internal global::System.Delegate _CreateDelegate( global::System.Type delegateType, string handler) {
        return global::System.Delegate.CreateDelegate(delegateType, this, handler);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "6.0.36.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        switch (connectionId)
        {
        case 1:
            global::System.Delegate _d1 = global::System.Delegate.CreateDelegate(typeof(global::System.Windows.RoutedEventHandler), this, "OnDocumentationHyperlinkClicked");
            ((global::System.Windows.Documents.Hyperlink)(target)).Click += ((global::System.Windows.RoutedEventHandler)_d1);
            return;
        case 2:
            global::System.Delegate _d2 = global::System.Delegate.CreateDelegate(typeof(global::System.Windows.RoutedEventHandler), this, "OnExamplesHyperlinkClicked");
            ((global::System.Windows.Documents.Hyperlink)(target)).Click += ((global::System.Windows.RoutedEventHandler)_d2);
            return;
        case 3:
            global::System.Delegate _d3 = global::System.Delegate.CreateDelegate(typeof(global::System.Windows.RoutedEventHandler), this, "OnScreencastsHyperlinkClicked");
            ((global::System.Windows.Documents.Hyperlink)(target)).Click += ((global::System.Windows.RoutedEventHandler)_d3);
            return;
        case 4:
            global::System.Delegate _d4 = global::System.Delegate.CreateDelegate(typeof(global::System.Windows.RoutedEventHandler), this, "ToggleShowAllItems");
            ((global::System.Windows.Documents.Hyperlink)(target)).Click += ((global::System.Windows.RoutedEventHandler)_d4);
            return;
        case 5:
            global::System.Delegate _d5 = global::System.Delegate.CreateDelegate(typeof(global::System.Windows.RoutedEventHandler), this, "OnCustomizeHyperlinkClicked");
            ((global::System.Windows.Documents.Hyperlink)(target)).Click += ((global::System.Windows.RoutedEventHandler)_d5);
            return;
        case 6:
            global::System.Delegate _d6 = global::System.Delegate.CreateDelegate(typeof(global::System.Windows.RoutedEventHandler), this, "OnRetryDownloadingContentClicked");
            ((global::System.Windows.Documents.Hyperlink)(target)).Click += ((global::System.Windows.RoutedEventHandler)_d6);
            return;
        default:
            this._contentLoaded = true;
            break;
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "6.0.36.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    void global::System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
        if (connectionId == 7) {
            global::System.Delegate _d7 = global::System.Delegate.CreateDelegate(typeof(global::System.Windows.RoutedEventHandler), this, "OnContentHyperlinkClick");
            ((global::System.Windows.Documents.Hyperlink)(target)).Click += ((global::System.Windows.RoutedEventHandler)_d7);
        }
    }
    /// <summary>
    /// Method invoked when a child is detached from the current object.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected virtual void OnChildDetached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo)
    {
        this._aggregatableAspect.OnChildDetached(child, childInfo);
    }

    /// <summary>
    /// Method invoked when a child is attached to the current object.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected virtual void OnChildAttached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo)
    {
        ((global::PostSharp.Patterns.Model.AggregatableClientAttribute) this._threadAffineAspect).OnChildAttached(child, childInfo);
    }

    /// <summary>
    /// Visits all immediate children of the current object and potentially changes their value.
    /// </summary>
    /// <param name="visitor">Visitor invoked for each child.</param>
    /// <param name="options">The option to employ for the visit.</param>
    /// <param name="state">The state to be passed to the <paramref name="visitor"/>.</param>
    /// <returns>
    /// True if the visit completed successfully, false of the visit must be terminated
    /// immediately depending on the options and the result returned by the visitor.
    /// </returns>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected virtual bool VisitChildrenCore(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object? state)
    {
        return this._aggregatableAspect.VisitChildrenCore(visitor, options, state);
    }

    /// <summary>
    /// Method invoked when the value of the <see cref="IAggregatable.AncestorChanged"/> event needs to be raised.
    /// </summary>
    /// <param name="args">Event arguments.</param>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected virtual void OnAncestorChanged(global::PostSharp.Patterns.Model.AncestorChangedEventArgs args)
    {
        this._aggregatableAspect.OnAncestorChanged(args);
    }

    /// <summary>
    /// Method invoked when an element becomes attached to another element.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected virtual void OnParentChanged()
    {
        ((global::PostSharp.Patterns.Threading.ThreadAwareAttribute) this._threadAffineAspect).OnParentChanged();
    }

    /// <summary>
    /// Gets the canonical <see cref="AggregatableAttribute"/> of the current object.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    [global::PostSharp.Constraints.InternalAttribute(AttributeId = 978884378891419677)]
    protected virtual global::PostSharp.Patterns.Model.AggregatableAttribute __GetCanonicalAggregatableAttribute()
    {
        return this._aggregatableAspect.__GetCanonicalAggregatableAttribute();
    }

    /// <summary>
    /// Visits all immediate children of the current object.
    /// </summary>
    /// <param name="visitor">Visitor invoked for each child.</param>
    /// <param name="options">The option to employ for the visit.</param>
    /// <param name="state">The state to be passed to the <paramref name="visitor"/>.</param>
    /// <returns>
    /// True if the visit completed successfully, false of the visit must be terminated
    /// immediately depending on the options and the result returned by the visitor.
    /// </returns>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected virtual bool VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, global::PostSharp.Patterns.Model.ChildVisitorOptions options, object? state)
    {
        return this._aggregatableAspect.VisitChildren(visitor, options, state);
    }

    /// <summary>
    /// For internal use by PostSharp.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    bool global::PostSharp.Patterns.Model.IAttachable.AttachToParent(global::PostSharp.Patterns.Model.RelationshipInfo relationshipInfo, global::PostSharp.Patterns.Model.IAttacher attacher, object? attacherState)
    {
        return ((global::PostSharp.Patterns.Model.IAttachable) this._aggregatableAspect).AttachToParent(relationshipInfo, attacher, attacherState);
    }

    /// <summary>
    /// For internal use by PostSharp.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    bool global::PostSharp.Patterns.Model.IAttachable.DetachFromParent()
    {
        return ((global::PostSharp.Patterns.Model.IAttachable) this._aggregatableAspect).DetachFromParent();
    }

    /// <summary>
    /// For internal use by PostSharp.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    void global::PostSharp.Patterns.Model.IAttachable.OnDeserialization(object caller)
    {
        ((global::PostSharp.Patterns.Model.IAttachable) this._aggregatableAspect).OnDeserialization(caller);
    }

    /// <summary>
    /// Gets a value indicating if the current object has an explicitly defined parent.
    /// </summary>
    /// <value>This value is initially null and can eventually be set by an <see cref="T:PostSharp.Patterns.Aggregation.AggregatableAttribute" />, the <see cref="T:PostSharp.Patterns.Aggregation.ParentAttribute" /> or the <see cref="T:PostSharp.Patterns.Collections.ParentAdvice" /> or any other aspect.</value>
    object PostSharp.Patterns.Model.IAggregatable.Parent
    {
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        get
        {
            return ((global::PostSharp.Patterns.Model.IAggregatable) this._aggregatableAspect).Parent;
        }
    }

    /// <summary>
    /// Triggered when the value of the <see cref="T:PostSharp.Patterns.Aggregation.IAggregatable.Parent" />
    /// property changes.
    /// </summary>
    event global::System.EventHandler global::PostSharp.Patterns.Model.IAggregatable.ParentChanged
    {
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        add { ((global::PostSharp.Patterns.Model.IAggregatable) this._aggregatableAspect).ParentChanged += value; }
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        remove { ((global::PostSharp.Patterns.Model.IAggregatable) this._aggregatableAspect).ParentChanged -= value; }
    }

    /// <summary>
    /// Triggered when an ancestor of the current object has changed.
    /// </summary>
    event global::System.EventHandler<global::PostSharp.Patterns.Model.AncestorChangedEventArgs> global::PostSharp.Patterns.Model.IAggregatable.AncestorChanged
    {
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        add { ((global::PostSharp.Patterns.Model.IAggregatable) this._aggregatableAspect).AncestorChanged += value; }
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        remove { ((global::PostSharp.Patterns.Model.IAggregatable) this._aggregatableAspect).AncestorChanged -= value; }
    }

    /// <summary>
    /// Gets the kind of the relationship to <see cref="T:PostSharp.Patterns.Aggregation.IAggregatable.Parent" />.
    /// </summary>
    global::PostSharp.Patterns.Model.RelationshipKind global::PostSharp.Patterns.Model.IAggregatable.ParentRelationship
    {
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        get
        {
            return ((global::PostSharp.Patterns.Model.IAggregatable) this._aggregatableAspect).ParentRelationship;
        }
    }

    /// <summary>
    /// Visits all immediate children of the current object.
    /// </summary>
    /// <param name="visitor">Visitor invoked for each child.</param>
    /// <param name="options">The option to employ for the visit.</param>
    /// <param name="state">The state to be passed to the <paramref name="visitor" />.</param>
    /// <returns>True if the visit completed successfully, false of the visit must be terminated immediately depending on the options and the result returned by the visitor.</returns>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    bool global::PostSharp.Patterns.Model.IAggregatable.VisitChildren(global::PostSharp.Patterns.Model.ChildVisitor visitor, [global::System.Runtime.InteropServices.OptionalAttribute()] global::PostSharp.Patterns.Model.ChildVisitorOptions options, [global::System.Runtime.InteropServices.OptionalAttribute()] object? state)
    {
        return ((global::PostSharp.Patterns.Model.IAggregatable) this._aggregatableAspect).VisitChildren(visitor, options, state);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    [global::PostSharp.Constraints.InternalAttribute(AttributeId = -9126100459348524984L)]
    protected virtual global::PostSharp.Patterns.Threading.ThreadAwareAttribute __GetThreadAwareImpl()
    {
        return ((global::PostSharp.Patterns.Threading.ThreadAwareAttribute) this._threadAffineAspect).__GetThreadAwareImpl();
    }

    /// <summary>
    /// Method invoked when the value of the <see cref="IThreadAware.Parent" /> property is set.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    void global::PostSharp.Patterns.Threading.IThreadAware.OnParentControllerChanged( global::PostSharp.Patterns.Threading.IConcurrencyController? parentController) 
    {
        ((global::PostSharp.Patterns.Threading.IThreadAware) this._threadAffineAspect).OnParentControllerChanged(parentController);
    }

    /// <summary>
    /// Gets the concurrency controlling the current object.
    /// </summary>
    /// <value>
    /// This property never returns null.
    /// </value>
    global::PostSharp.Patterns.Threading.IConcurrencyController global::PostSharp.Patterns.Threading.IThreadAware.ConcurrencyController
    {
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        get
        {
            return ((global::PostSharp.Patterns.Threading.IThreadAware)this._threadAffineAspect).ConcurrencyController;

        }
    }

    /// <summary>
    /// If the current object has a <see cref="ThreadAwareInterfaceAttribute" /> different than the current object, returns the
    /// underlying <see cref="IThreadAware" /> aspect, otherwise, thrown an exception. For internal use by PostSharp only.
    /// </summary>
    global::PostSharp.Patterns.Threading.IThreadAware global::PostSharp.Patterns.Threading.IThreadAwareImplementationProvider.__ThreadAwareImplementation
    {
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        get
        {
            return ((global::PostSharp.Patterns.Threading.IThreadAwareImplementationProvider) this._threadAffineAspect).__ThreadAwareImplementation;
        }
    }

    /// <summary>
    /// Returns an object of a given interface, as supported by the current object.
    /// </summary>
    /// <typeparam name="T">Interface type.</typeparam>
    /// <returns>Interface implementation, or null if this interface is not supported.</returns>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    T global::PostSharp.Patterns.DynamicAdvising.IQueryInterface.QueryInterface<T>()
    {
        return ((global::PostSharp.Patterns.DynamicAdvising.IQueryInterface) this._threadAffineAspect).QueryInterface<T>();
    }

    /// <summary>Gets the value of the <see cref="_optionsRef"/> field. For internal use only.</summary>
    private global::PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncRef<global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions> GetOptionsRefValue()
    {
        return this._optionsRef;
    }

    /// <summary>Sets the value of the <see cref="_optionsRef"/> field. For internal use only.</summary>
    private void SetOptionsRefValue(global::PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncRef<global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions> value)
    {
        this._optionsRef = value;
    }

    /// <summary>
    /// Method invoked before all other initialization methods.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected virtual void InitializeAspects()
    {
        this.bap(global::PostSharp.Aspects.Advices.AspectInitializationReason.Regular);
    }

    /// <inheritdoc />
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected new virtual object MemberwiseClone()
    {
        var _clone =  (global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl) base.MemberwiseClone();
        _clone.bap(global::PostSharp.Aspects.Advices.AspectInitializationReason.CopyConstructor);
        ((global::PostSharp.Aspects.InstanceLevelAspect) _clone._aggregatableAspect).OnCloned((global::PostSharp.Aspects.ICloneAwareAspect) this._aggregatableAspect);
        ((global::PostSharp.Aspects.InstanceLevelAspect) _clone._threadAffineAspect).OnCloned((global::PostSharp.Aspects.ICloneAwareAspect) this._threadAffineAspect);

        return (object) _clone;
    }

    /// <summary>
    /// Method invoked when the instance is constructed, i.e. after the
    /// default constructor or a copy constructor complete execution.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected virtual void OnInstanceConstructed()
    {
        this._aggregatableAspect.OnInstanceConstructed();
        ((global::PostSharp.Patterns.Model.AggregatableClientAttribute) this._threadAffineAspect).OnInstanceConstructed();
    }

    [global::System.NonSerializedAttribute()]
    private global::PostSharp.Patterns.Threading.ThreadAffineAttribute _threadAffineAspect;

    [global::System.NonSerializedAttribute()]
    private global::PostSharp.Patterns.Model.AggregatableAttribute _aggregatableAspect;

    private void OnAggregatableChildAttached(object child, global::PostSharp.Patterns.Model.ChildInfo childInfo)
    {
        this._aggregatableAspect.OnChildAttached(child, childInfo);
    }

    private void OnAggregatableParentChanged()
    {
        this._aggregatableAspect.OnParentChanged();
    }

    /// <summary>
    /// Static constructor.
    /// </summary>
    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    static LearningHubControl()
    {
        global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.Initialize();
    }

    protected LearningHubControl(global::PostSharp.Aspects.ConstructorDepth __depth)
    {
        if (this._aggregatableAspect == null)
        {
            this._aggregatableAspect = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.ModelAggregation;
        }
        if (this._threadAffineAspect == null)
        {
            this._threadAffineAspect = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.ThreadAffinity;
        }
        this.bap(global::PostSharp.Aspects.Advices.AspectInitializationReason.DeserializationConstructor);

        var logger = global::Metalama.Backstage.Diagnostics.TracingExtensions.GetLoggerFactory(global::Metalama.Backstage.Extensibility.BackstageServiceFactory.ServiceProvider).GetLogger("LearningHubControl");
        this._refreshTimer = new global::PostSharp.VisualStudio.Abstractions.Threading.QuietPeriodTimer(global::System.TimeSpan.FromSeconds(1), logger);
        this._refreshTimer.Tick += this.OnRefreshTimerOnTick;

        this.InitializeComponent();

        this.DataContext = this._viewModel = new LearningHubViewModel();

        this.StartDownloadingContent();

        if (__depth.IsZero)
        {
            this.OnInstanceConstructed();
        }
    }

    private async global::System.Threading.Tasks.Task OnContentAvailableCoreAsync(
                global::System.Threading.Tasks.Task<global::System.Xml.XmlDocument> task)
    {
        try
        {
            var content = task.Status == global::System.Threading.Tasks.TaskStatus.RanToCompletion ? task.Result : null;

            this._options = await this.OptionsRef.GetValueAsync(PostSharp.Settings.ApplicationClosingCancellation.Token);

            ((global::PostSharp.VisualStudio.Abstractions.Options.IOptions) this._options).Changed += this.OnOptionsChanged;

            this._viewModel?.Dispose();
            this._viewModel = new LearningHubViewModel(content, this._options);

            ((global::System.ComponentModel.INotifyPropertyChanged) this._viewModel).PropertyChanged += this.OnViewModelPropertyChanged;
            this.TitleChanged?.Invoke();

            this.DataContext = this._viewModel;
        }
        catch (global::System.Exception ex)
        {
            global::PostSharp.Aspects.MethodExecutionArgs _aspectArgs = new global::PostSharp.Aspects.MethodExecutionArgs(null, null);
            _aspectArgs.Method = _aspectArgs.Method = global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.ContentAvailableMethod;
            _aspectArgs.Exception = ex;
            global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.SecondExceptionHandler.OnException(_aspectArgs);
            switch (_aspectArgs.FlowBehavior)
            {
                case global::PostSharp.Aspects.FlowBehavior.Default: throw;
                case global::PostSharp.Aspects.FlowBehavior.Return: 
                case global::PostSharp.Aspects.FlowBehavior.Continue: _aspectArgs.Exception = null; return;
                case global::PostSharp.Aspects.FlowBehavior.ThrowException: throw _aspectArgs.Exception;
                default: throw;
            }
            
        }
    }

    private void OnRefreshTimerOnTickCore(object o, global::System.EventArgs eventArgs)
    {
        this._viewModel.Refresh();
    }

    private void OnOptionsChangedCore(object sender, global::System.EventArgs e)
    {
        this._refreshTimer.Restart();
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    protected virtual object? QueryInterface(global::System.Type type)
    {
        return ((global::PostSharp.Patterns.Threading.ThreadAwareAttribute) this._threadAffineAspect).QueryInterface(type);
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    private sealed class OptionsRefLocationBinding : global::PostSharp.Aspects.Internals.LocationBinding<global::PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncRef<global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions>>
    {
        public static global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl.OptionsRefLocationBinding singleton;
        public override global::PostSharp.Reflection.DeclarationIdentifier DeclarationIdentifier => new global::PostSharp.Reflection.DeclarationIdentifier( -3866675270362071040L);
        public override global::PostSharp.Reflection.LocationInfo LocationInfo { get { return locationInfo; } }
        private static global::PostSharp.Reflection.LocationInfo locationInfo;

        private OptionsRefLocationBinding()
        {
        }

        public override global::PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncRef<global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions> GetValue( ref object? instance, global::PostSharp.Aspects.Arguments index, object? aspectArgs)
        {
            var _result = ((global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl) instance!).GetOptionsRefValue();return _result;
        }

        public override void SetValue( ref object? instance, global::PostSharp.Aspects.Arguments index, global::PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncRef<global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions> value, object? aspectArgs)
        {
            ((global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl) instance!).SetOptionsRefValue(value);
        }

        static OptionsRefLocationBinding()
        {
            locationInfo = global::PostSharp.Reflection.ReflectionHelper.GetLocation(typeof( global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl ), typeof( global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl ).GetMethod( "get_OptionsRef", global::System.Reflection.BindingFlags.Instance|global::System.Reflection.BindingFlags.NonPublic, null, new System.Type[0], null ), typeof( global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl ).GetMethod( "set_OptionsRef", global::System.Reflection.BindingFlags.Instance|global::System.Reflection.BindingFlags.NonPublic, null, new System.Type[]{ typeof(global::PostSharp.VisualStudio.Abstractions.DependencyInjection.AsyncRef<global::PostSharp.VisualStudio.Package.Services.Configuration.ILearningHubOptions>) }, null ));
            singleton = new global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl.OptionsRefLocationBinding();
        }
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    private sealed class RefreshTimerTickBinding : global::PostSharp.Aspects.Internals.MethodBinding
    {
        private RefreshTimerTickBinding()
        {
        }

        public static RefreshTimerTickBinding singleton = new RefreshTimerTickBinding();
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        public override void Invoke( ref object? instance, global::PostSharp.Aspects.Arguments arguments, object aspectArgs)
        { try { ((global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl) instance!).OnRefreshTimerOnTickCore(((global::PostSharp.Aspects.Internals.Arguments<object? , global::System.EventArgs>)arguments).Arg0, ((global::PostSharp.Aspects.Internals.Arguments<object? , global::System.EventArgs>)arguments).Arg1);} catch (global::System.Exception _ex__) { global::PostSharp.Aspects.MethodExecutionArgs _aspectArgs_ = new global::PostSharp.Aspects.MethodExecutionArgs(null, null);_aspectArgs_.Method = _aspectArgs_.Method =  ((global::PostSharp.Aspects.MethodInterceptionArgs) aspectArgs)?.Method ?? global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.RefreshTimerTickMethod;_aspectArgs_.Exception = _ex__;global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.FirstExceptionHandler.OnException(_aspectArgs_);switch (_aspectArgs_.FlowBehavior){case global::PostSharp.Aspects.FlowBehavior.Default: throw;case global::PostSharp.Aspects.FlowBehavior.Return:case global::PostSharp.Aspects.FlowBehavior.Continue: _aspectArgs_.Exception = null; return;case global::PostSharp.Aspects.FlowBehavior.ThrowException: throw _aspectArgs_.Exception;default: throw; } }
        }
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    private sealed class ContentLoadingAsyncBinding : global::PostSharp.Aspects.Internals.AsyncMethodBinding
    {
        private ContentLoadingAsyncBinding()
        {
        }

        public static global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl.ContentLoadingAsyncBinding singleton = new global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl.ContentLoadingAsyncBinding();
        public override global::System.Threading.Tasks.Task InvokeAsync( ref object? instance, global::PostSharp.Aspects.Arguments arguments, object? aspectArgs)
        {
            var _instance = (global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl) instance!;
            var _result = _instance.OnContentAvailableCoreAsync(((global::PostSharp.Aspects.Internals.Arguments<global::System.Threading.Tasks.Task<global::System.Xml.XmlDocument> >)arguments).Arg0);return _result;
        }
    }

    [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
    private sealed class OptionsChangedBinding : global::PostSharp.Aspects.Internals.MethodBinding
    {
        private OptionsChangedBinding()
        {
        }

        public static OptionsChangedBinding singleton = new OptionsChangedBinding();
        [global::PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute()]
        public override void Invoke( ref object? instance, global::PostSharp.Aspects.Arguments arguments, object aspectArgs)
        { try { ((global::PostSharp.VisualStudio.Package.View.LearningHub.LearningHubControl) instance!).OnOptionsChangedCore(((global::PostSharp.Aspects.Internals.Arguments<object? , global::System.EventArgs>)arguments).Arg0, ((global::PostSharp.Aspects.Internals.Arguments<object? , global::System.EventArgs>)arguments).Arg1);} catch (global::System.Exception _ex__) { global::PostSharp.Aspects.MethodExecutionArgs _aspectArgs_ = new global::PostSharp.Aspects.MethodExecutionArgs(null, null);_aspectArgs_.Method = _aspectArgs_.Method =  ((global::PostSharp.Aspects.MethodInterceptionArgs) aspectArgs)?.Method ?? global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.OptionsChangedMethod;_aspectArgs_.Exception = _ex__;global::PostSharp.ImplementationDetails.AspectInitializers.LearningHubControlBindings.FourthExceptionHandler.OnException(_aspectArgs_);switch (_aspectArgs_.FlowBehavior){case global::PostSharp.Aspects.FlowBehavior.Default: throw;case global::PostSharp.Aspects.FlowBehavior.Return:case global::PostSharp.Aspects.FlowBehavior.Continue: _aspectArgs_.Exception = null; return;case global::PostSharp.Aspects.FlowBehavior.ThrowException: throw _aspectArgs_.Exception;default: throw; } }
        }
    }
    }
}
#pragma warning restore CS1591
