using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickAction
{
    /// <summary>
    /// Default options of a multicast attribute.
    /// </summary>
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public sealed class MulticastOptions
    {
        /// <summary>
        /// Gets or sets the context namespace. Setting it also sets the target namespace when that is not set yet.
        /// </summary>
        public string ContextNamespace 
        { 
            get => _contextNamespace;
            set
            {
                // The context namespace is stored before the target check, so the first non-null
                // context also becomes the target; later changes leave an already-set target
                // alone.
                _contextNamespace = value;
                
                // A null context assigned while the target is unset copies null, leaving the
                // target unset, so the next context value can still fill it.
                if (this.TargetNamespace == null)
                {
                    this.TargetNamespace = value;
                }
            }
        }

        private string _contextNamespace;

        /// <summary>
        /// Gets or sets the default target namespace.
        /// </summary>
        public string TargetNamespace { get; set; }

        /// <summary>
        /// Gets or sets the visibility of types in the target namespace.
        /// </summary>
        [Child]
        public MemberVisibility TypeVisibility { get; set; } = new MemberVisibility();

        /// <summary>
        /// Gets or sets the visibility of methods of target types.
        /// </summary>
        [Child]
        public MemberVisibility MethodVisibility { get; set; } = new MemberVisibility();
        

        /// <summary>
        /// Computed from the child method visibility object; it reads that object's current
        /// IncludeAny value and holds no state of its own.
        /// </summary>
        public bool IncludeAnyMethodVisibility => this.MethodVisibility.IncludeAny;

        /// <summary>
        /// Gets or sets a value indicating whether a multicast attribute must include normal methods.
        /// </summary>
        public bool IncludeNormalMethod { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether a multicast attribute must include instance constructors.
        /// </summary>
        public bool IncludeInstanceConstructor { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether a multicast attribute must include static constructors.
        /// </summary>
        public bool IncludeStaticConstructor { get; set; } = true;

    }
}
