/*
 * Collects aspect-enhanced code elements in a dictionary keyed by element name plus an optional
 * semantic; subclasses fill it through AddElement and AddHiddenElement, then call Build. Each add
 * asks an IFindAspectReferences for the element's references. It then returns an earlier entry
 * with the same key, creates a new EnhancedCodeElement, or returns null when there are no
 * references and creation was not requested. A hidden element is attached as a child of a parent
 * element that is created even when the parent has no aspects of its own. Build freezes the
 * builder and returns the stored elements.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Patterns;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.Settings;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Model.ProjectSystem;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;
using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.SollaRen.Services.Language
{
    [Freezable]
    public abstract class EnhancedCodeElementsBuilder
    {
        /// <summary>
        /// Keyed by the id built in AddElementImpl, so each name/semantic pair maps to exactly one
        /// element.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Composition)]
        private AdvisableDictionary<string, EnhancedCodeElement> _enhancedCodeElements = new AdvisableDictionary<string, EnhancedCodeElement>();

        public ICollection<EnhancedCodeElement> Build()
        {
            // The weaver makes the builder freezable.
            (this as IFreezable)?.Freeze();

            return this._enhancedCodeElements.Values;
        }

        protected EnhancedCodeElement AddElement(
            string codeElementName, string semantic, string displayName,
            TextBufferRange codeLocation,
            bool createIfNoAspect,
            PsProjectTargetId elementProjectName,
            IFindAspectReferences referenceFinder,
            DeclarationInfo declarationInfo = null)
            => this.AddElementImpl(
                codeElementName, semantic, displayName, codeLocation, createIfNoAspect,
                elementProjectName, referenceFinder, declarationInfo, isHidden: false);

        /// <summary>
        /// The first call for an id wins: later calls return the stored element unchanged, whatever
        /// location, display name or flags they pass.
        /// </summary>
        private EnhancedCodeElement AddElementImpl(
            string codeElementName, string? semantic, string? displayName,
            TextBufferRange? codeLocation,
            bool createIfNoAspect,
            PsProjectTargetId elementProjectId,
            IFindAspectReferences referenceFinder,
            DeclarationInfo declarationInfo,
            bool isHidden)
        {
            // For example, name "M" with semantic "get" gives the id "M:get", and a null semantic
            // leaves just "M".
            string id = codeElementName;
            if (semantic != null)
            {
                id += ":" + semantic;
            }

            if (this._enhancedCodeElements.TryGetValue(id, out var element))
            {
                // The element was already in the dictionary.
                return element;
            }

            // Find aspect references for this declaration.
            var aspectReferencesList = referenceFinder.FindAspectReferences(elementProjectId, codeElementName);

            IList<IAspectReference>? aspectReferencesCollection;
            // A null list and an empty list both end with a null collection, which is treated
            // below as having no aspects.
            if (aspectReferencesList != null && aspectReferencesList.Count > 0)
            {
                aspectReferencesCollection = new List<IAspectReference>(aspectReferencesList.Count);
                foreach (var aspectReference in aspectReferencesList)
                {
                    // For example, a hidden element with semantic "get" drops a reference whose
                    // semantic is "set" when its target kind has semantics. It keeps the reference
                    // if the kind has none. Non-hidden elements keep every reference.
                    if (isHidden && aspectReference.Semantic != semantic)
                    {
                        var semantics = aspectReference.TargetDeclaration.Kind.HasSemantics();
                        if (semantics)
                        {
                            // Hidden code elements have a link to an aspect reference,
                            // but don't know which semantics. If the current semantic
                            // of the link doesn't match the semantic or this aspect reference,
                            // exclude the reference.
                            continue;
                        }
                    }

                    aspectReferencesCollection.Add(aspectReference);
                }
            }
            else
            {
                aspectReferencesCollection = null;
            }

            // The collection can also be empty here when filtering removed every reference, and
            // that counts the same as none found.
            if (aspectReferencesCollection == null || aspectReferencesCollection.Count == 0)
            {
                if (createIfNoAspect)
                {
                    // Without aspect references, nothing else can supply the declaration, so a
                    // caller asking for an empty element must pass one.
                    if (declarationInfo == null)
                    {
                        throw new AssertionFailedException();
                    }

                    // Element does not have aspect references but we want to create an empty element.
                }
                else
                {
                    // There is no aspect that has this reference, don't add the element.
                    return null;
                }
            }
            else
            {
                // Extract the declaration info from the aspect because
                // it's the authoritative source.
                declarationInfo = aspectReferencesCollection[0].TargetDeclaration;
                TraceUtility.TraceInformation("{0} aspect(s) or advice(s) found.", aspectReferencesCollection.Count);
            }

            // The stored collection is null for elements created without aspects.
            element = new EnhancedCodeElement(declarationInfo, codeLocation, displayName, aspectReferencesCollection);
            this._enhancedCodeElements.Add(id, element);

            return element;
        }

        /// <summary>
        /// Hidden elements get no location and are never created without aspects. Their declaration
        /// always comes from the first matching aspect reference.
        /// </summary>
        protected void AddHiddenElement(
                string codeElementName, string parentCodeElementName, 
                TextBufferRange? parentElementLocation, 
                string? semantic, 
                string? codeElementDisplayName, 
                PsProjectTargetId parentElementProjectId,
                IFindAspectReferences referenceFinder)
        {
            TraceUtility.TraceInformation("Scanning hidden code element {0}.", codeElementName);
            var codeElement = this.AddElementImpl(
                codeElementName, semantic, codeElementDisplayName, null, false,
                parentElementProjectId, referenceFinder, null, true);

            // Null means no matching reference was found, so no parent element is added either.
            if (codeElement != null)
            {
                DeclarationInfo declaringMember;
                // The parent's declaration is chosen from the hidden one: a field maps to its
                // declaring property, an accessor to its parent member, and any other member to
                // its declaring type.
                switch (codeElement.Declaration)
                {
                    case FieldDeclarationInfo declarationInfo:
                        declaringMember = declarationInfo.DeclaringProperty;
                        break;

                    case AccessorDeclarationInfo declarationInfo:
                        declaringMember = declarationInfo.ParentMember;
                        break;

                    case MemberDeclarationInfo declarationInfo:
                        declaringMember = declarationInfo.DeclaringType;
                        break;

                    default:
                        throw new AssertionFailedException($"Unexpected declaration kind: {codeElement.Declaration.Kind}");
                }

                // Passing createIfNoAspect true with declaringMember as the fallback means the
                // parent is found or created even without aspects of its own. If it already
                // exists, the stored element is returned.
                var parentMember = this.AddElementImpl(
                     parentCodeElementName, null, null, parentElementLocation, true,
                     parentElementProjectId, referenceFinder, declaringMember, false);

                parentMember.Children.Add(codeElement);
            }
        }
    }
}
