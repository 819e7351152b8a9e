/*
 * Builds the editable row for one code element in a relationship-assignment view. The constructor
 * inspects the element once. Whether it is enumerable picks the relationship choices and the font
 * weight. A child, reference or parent attribute already on it fixes the kind and turns editing
 * off. Afterwards only RelationshipKind changes, through its setter, and ToString joins it with
 * the member name.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.Abstractions.Utils;
using System;
using System.Windows;

namespace PostSharp.VisualStudio.SollaRen.View.Model
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public class AggregatableFieldViewModel
    {
        [Child]
        public AdvisableCollection<Tuple<FieldRelationshipKind, string>> PossibleRelationships { get; } = new AdvisableCollection<Tuple<FieldRelationshipKind, string>>();

        private bool isEnabled;

        public bool IsEnabled => this.isEnabled;

        private bool isCollection;

        public bool IsCollection => this.isCollection;

        /// <summary>
        /// Collections are shown in bold so they stand out from single-valued members, using the
        /// flag computed once in the constructor.
        /// </summary>
        public FontWeight FontWeight => !this.IsCollection ? FontWeights.Normal : FontWeights.Bold;

        private ICodeElement codeElement;

        public ICodeElement CodeElement => this.codeElement;

        /// <summary>
        /// Excluded from automatic change notification; its value comes from CodeElement, which is
        /// assigned only in the constructor.
        /// </summary>
        [IgnoreAutoChangeNotification]
        public string MemberName => this.CodeElement.Name;

        private FieldRelationshipKind relationshipKind;

        public FieldRelationshipKind RelationshipKind
        {
            get { return this.relationshipKind; }
            set { this.relationshipKind = value; }
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", this.MemberName, this.RelationshipKind);
        }

        internal AggregatableFieldViewModel(ICodeElement codeElement)
        {
            this.codeElement = codeElement;
            this.isEnabled = true;
            // Computed before the choices are filled in, because the list below depends on it.
            this.isCollection = this.CodeElement.IsEnumerable();

            // Reference is always the first choice. Collections get two child variants worded for
            // collections, while Parent is offered only to non-collection members.
            this.PossibleRelationships.Add(new Tuple<FieldRelationshipKind, string>(FieldRelationshipKind.Reference, "Reference"));
            if (this.IsCollection)
            {
                this.PossibleRelationships.Add(new Tuple<FieldRelationshipKind, string>(FieldRelationshipKind.Child, "Child collection of children"));
                this.PossibleRelationships.Add(new Tuple<FieldRelationshipKind, string>(FieldRelationshipKind.ChildCollectionOfReferences, "Child collection of references"));
            }
            else
            {
                this.PossibleRelationships.Add(new Tuple<FieldRelationshipKind, string>(FieldRelationshipKind.Child, "Child"));
                this.PossibleRelationships.Add(new Tuple<FieldRelationshipKind, string>(FieldRelationshipKind.Parent, "Parent"));
            }

            // Attribute names are trimmed by NameUtils and lower-cased, so matching ignores case.
            // Names other than the three below are skipped. If several match, each overwrites the
            // kind, so the last in enumeration order wins, and any match disables editing.
            foreach (string attribute in codeElement.GetCustomAttributeTypeNames())
            {
                switch (NameUtils.GetTrimmedAttributeName(attribute).ToLowerInvariant())
                {
                    case "child":
                        this.RelationshipKind = FieldRelationshipKind.Child;
                        this.isEnabled = false;
                        break;

                    case "reference":
                        this.RelationshipKind = FieldRelationshipKind.Reference;
                        this.isEnabled = false;
                        break;

                    case "parent":
                        this.RelationshipKind = FieldRelationshipKind.Parent;
                        this.isEnabled = false;
                        break;
                }
            }

            // Runs after the attribute loop, so an attribute-set kind is kept. Only fields left at
            // None get a default, which is Reference, the first entry in PossibleRelationships.
            if (this.RelationshipKind == FieldRelationshipKind.None)
            {
                this.RelationshipKind = FieldRelationshipKind.Reference;
            }
        }
    }
}
