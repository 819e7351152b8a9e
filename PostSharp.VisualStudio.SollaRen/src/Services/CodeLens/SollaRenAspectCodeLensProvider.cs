/*
 * Builds the CodeLens text that shows which aspects change a declaration, for an editor's CodeLens
 * indicator. Both public queries first resolve the injected code-parsing service and ask it for a
 * CodeLensDataPointInfo for the descriptor. GetDataPointSummaryAsync turns that info into a short
 * label and tooltip. GetDataPointDetailsAsync turns it into a four-column table with one row per
 * join point, plus trailing annotation lines. The private static helpers turn declarations, code
 * locations and class names into the plain text used in those rows and tooltips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.CodeLens;
using Microsoft.VisualStudio.Language.CodeLens.Remoting;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Services.AspectFramework;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.CodeLens.Common;
using PostSharp.VisualStudio.SollaRen.DataSources;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;
using PostSharp.VisualStudio.SollaRen.Model.CodeLens;
using PostSharp.VisualStudio.SollaRen.Services.Language;
using System.Text;

namespace PostSharp.VisualStudio.SollaRen.Services.CodeLens
{
    [Immutable]
    internal class SollaRenAspectCodeLensProvider : IAspectCodeLensProvider
    {
        /// <summary>
        /// Stripped from aspect and advice class names, so "LogAttribute" is shown as "Log".
        /// </summary>
        private const string _attributeSuffix = "Attribute";

        /// <summary>
        /// Injected lazily; every query awaits GetValueAsync with its own cancellation token before
        /// it can parse anything.
        /// </summary>
        [Import]
        private AsyncRef<ICodeParsingService> CodeParsingService { get; set; }

        /// <summary>
        /// Lower-cases the descriptor kind, for example a Method kind becomes "method", for use
        /// inside sentences.
        /// </summary>
        private static string GetKindName(CodeLensDescriptor descriptor)
        {
            return descriptor.Kind.ToString().ToLowerInvariant();
        }

        private static string GetAspectDefinitionDescription(string kindName)
        {
            return $"This {kindName} is part of an aspect definition.";
        }

        public async Task<CodeLensDataPointDescriptor> GetDataPointSummaryAsync(CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken)
        {
            // The first await resolves the parsing service and the second awaits the data point,
            // which is null when the parser has nothing for this descriptor.
            CodeLensDataPointInfo? dataPoint = await (await CodeParsingService.GetValueAsync(cancellationToken))
                .GetCodeLensDataPointInfoAsync(descriptor, descriptorContext, cancellationToken);
            string kindName = GetKindName(descriptor);

            // With no data the label is a bare dash and no tooltip is set.
            if (dataPoint == null)
            {
                return new CodeLensDataPointDescriptor
                {
                    Description = "-"
                };
            }

            // Members that belong to an aspect's own definition get a fixed label, such as "aspect
            // method", instead of a count.
            if (dataPoint.IsAspectDefinition)
            {
                return new CodeLensDataPointDescriptor
                {
                    Description = $"aspect {kindName}",
                    TooltipText = GetAspectDefinitionDescription(kindName)
                };
            }

            // Counts distinct advice names, not join points, so advices named A, A and B give 2,
            // and two advices sharing a name count once; no join points give "0 aspects".
            int aspectCount = dataPoint.JoinPoints.Select(j => j.Advice.AdviceDeclaration.Name).Distinct().Count();
            AnnotationInfo[] annotations = dataPoint.Annotations.ToArray();
            string summary = aspectCount == 1 ? $"1 aspect" : $"{aspectCount} aspects";
            // Annotation suffix example: with 2 aspects and 1 annotation the label becomes "2
            // aspects, 1 info"; with no annotations nothing is added.
            string annotationSummary = annotations.Length == 0 ? "" : (annotations.Length == 1 ? ", 1 info" : $", {annotations.Length} infos");
            
            // The first tooltip line states the aspect count, and each annotation description
            // follows on its own line.
            var tooltip = new List<string>(1 + annotations.Length)
            {
                $"This {kindName} is enhanced by {summary}."
            };
            tooltip.AddRange(annotations.Select(a => a.Description));

            return new CodeLensDataPointDescriptor
            {
                Description = summary + annotationSummary,
                TooltipText = string.Join(Environment.NewLine, tooltip)
            };
        }

        public async Task<CodeLensDetailsDescriptor> GetDataPointDetailsAsync( CodeLensDescriptor descriptor, CodeLensDescriptorContext descriptorContext, CancellationToken cancellationToken )
        {
            ICodeParsingService codeParsingService = await CodeParsingService.GetValueAsync(cancellationToken);
            // Same lookup as the summary query; a null result yields an empty details descriptor
            // with no headers, entries or custom data.
            CodeLensDataPointInfo? dataPoint = await codeParsingService.GetCodeLensDataPointInfoAsync(descriptor, descriptorContext, cancellationToken);
            if (dataPoint == null)
            {
                return new CodeLensDetailsDescriptor();
            }

            IEnumerable<CodeLensDetailHeaderDescriptor> headers;
            IEnumerable<CodeLensDetailEntryDescriptor> entries;


            // Aspect definitions show no table, only the definition sentence passed through
            // AdditionalCustomData.
            if (dataPoint.IsAspectDefinition)
            {
                string kindName = GetKindName(descriptor);

                return new CodeLensDetailsDescriptor
                {
                    Headers = Array.Empty<CodeLensDetailHeaderDescriptor>(),
                    Entries = Array.Empty<CodeLensDetailEntryDescriptor>(),
                    AdditionalCustomData = new[] { new AnnotationDetails(GetAspectDefinitionDescription(kindName))}
                };
            }

            // Collects the text lines shown under the table; it may hold a blank separator
            // followed by one line per annotation.
            List<AnnotationDetails> infos = new ();

            // With no join points the table is left empty, but any annotations are still appended
            // below without a separator.
            if (!dataPoint.JoinPoints.Any())
            {
                headers = Array.Empty<CodeLensDetailHeaderDescriptor>(); 
                entries = Array.Empty<CodeLensDetailEntryDescriptor>(); 


            }
            else
            {
                // The four column widths add up to 1.0, so they read as fractions of the row; the
                // Transformation column gets the largest share.
                headers = new[]
                {
                    new CodeLensDetailHeaderDescriptor
                    {
                        DisplayName = "Aspect Class",
                        UniqueName = "AspectShortName",
                        Width = 0.2
                    },

                    new CodeLensDetailHeaderDescriptor
                    {
                        DisplayName = "Aspect Target",
                        UniqueName = "TargetDeclaration",
                        Width = 0.2
                    },

                    new CodeLensDetailHeaderDescriptor
                    {
                        DisplayName = "Aspect Origin",
                        UniqueName = "Origin",
                        Width = 0.2
                    },

                    new CodeLensDetailHeaderDescriptor
                    {
                        DisplayName = "Transformation",
                        UniqueName = "Transformation",
                        Width = 0.4
                    }
                };



                // Rows are first sorted by join point ordinal, then grouped by aspect class,
                // target and origin. LINQ grouping keeps groups in order of each key's first
                // appearance and rows in sorted order within a group. For example, ordinals 1 (Log
                // on Foo), 2 (Cache on Foo) and 3 (Log on Foo) give the Log rows 1 and 3, then the
                // Cache row 2.
                var sortedTransformations = from t in
                                                (from j in dataPoint.JoinPoints orderby j.Ordinal
                                                 select new CodeLensTransformationDetail
                                                 {
                                                     // The "Attribute" suffix is removed here so that
                                                     // grouping and display both use the short class
                                                     // name.
                                                     AspectClass = RemoveSuffix(j.Advice.AdviceDeclaration.Name, _attributeSuffix),
                                                     TargetDeclaration = GetDeclarationText(j.TargetDeclaration),
                                                     AspectOrigin = GetJoinPointOriginText(j),
                                                     Transformation = j.Description,
                                                     ToolTip = GetJoinPointText(j, dataPoint.LanguageAdapter)
                                                 })
                                            group t by $"{t.AspectClass}|{t.TargetDeclaration}|{t.AspectOrigin}" into g
                                            select (g.Key, PerGroup: g.Select(t => t));

                // Capacity is the join point count because each join point produces exactly one
                // row, whatever the grouping.
                List<CodeLensDetailEntryDescriptor> entryList = new List<CodeLensDetailEntryDescriptor>(dataPoint.JoinPoints.Count());

                foreach (var (groupKey, perGroup) in sortedTransformations)
                {
                    bool isFirstInGroup = true;
                    foreach (CodeLensTransformationDetail t in perGroup)
                    {
                        // Only the first row of a group shows the class, target and origin. Later
                        // rows blank those three cells so the group reads as one aspect with
                        // several transformations, while each row keeps its own tooltip.
                        if (isFirstInGroup)
                        {
                            entryList.Add(new CodeLensDetailEntryDescriptor
                            {
                                Fields = new[]
                                {
                                    new CodeLensDetailEntryField() {Text = t.AspectClass},
                                    new CodeLensDetailEntryField() {Text = t.TargetDeclaration},
                                    new CodeLensDetailEntryField() {Text = t.AspectOrigin},
                                    new CodeLensDetailEntryField() {Text = t.Transformation}
                                },
                                Tooltip = t.ToolTip
                            });
                        }
                        else
                        {
                            entryList.Add(new CodeLensDetailEntryDescriptor
                            {
                                Fields = new[]
                                {
                                    new CodeLensDetailEntryField() {Text = ""},
                                    new CodeLensDetailEntryField() {Text = ""},
                                    new CodeLensDetailEntryField() {Text = ""},
                                    new CodeLensDetailEntryField() {Text = t.Transformation}
                                },
                                Tooltip = t.ToolTip
                            });
                        }

                        isFirstInGroup = false;
                    }
                }
                entries = entryList;

                // A blank line separates the table from the annotation lines, but only when both
                // are present.
                if (dataPoint.Annotations.Any())
                {
                    infos.Add(new AnnotationDetails(""));
                }
            }

            infos.AddRange(dataPoint.Annotations.Select(a=>new AnnotationDetails(a.Description)));


            return new CodeLensDetailsDescriptor
            {
                Headers = headers,
                Entries =  entries,
                AdditionalCustomData = infos
            };
        }

        /// <summary>
        /// A join point that comes from an aspect provider is labelled "Aspect provider"; any other
        /// is labelled "Custom attribute".
        /// </summary>
        private static string GetJoinPointOriginText(JoinPointInfo joinPoint)
        {
            if (!joinPoint.IsFromAspectProvider)
            {
                return "Custom attribute";
            }

            return "Aspect provider";
        }

        /// <summary>
        /// Gives a readable name for a join point target, used for the table's target column and
        /// inside tooltips.
        /// </summary>
        private static string GetDeclarationText(DeclarationInfo declaration)
        {
            if (declaration is FieldDeclarationInfo fieldDeclarationInfo)
            {
                // When the field name is recognised as a compiler-generated backing field, the
                // parser returns the property name, and the text becomes "Name's backing field";
                // otherwise it is a plain "x field".
                var nameOfAssociatedProperty = DeclarationParser.GetAutomaticPropertyName(fieldDeclarationInfo.Name);

                if (nameOfAssociatedProperty == null)
                {
                    return fieldDeclarationInfo.Name + " field";
                }
                else
                {
                    return nameOfAssociatedProperty + "'s backing field";
                }
            }
            else if (declaration is AccessorDeclarationInfo accessorDeclaration)
            {
                string accessorRole;

                // Accessors are named by prefix, ignoring case, so "get_Name" under a property
                // Name gives "Name's getter". An unknown prefix falls back to "accessor". The
                // owning member's name comes from ParentMember, not from the accessor name.
                if (declaration.Name.StartsWith("get_", StringComparison.OrdinalIgnoreCase))
                {
                    accessorRole = "getter";
                }
                else if (declaration.Name.StartsWith("set_", StringComparison.OrdinalIgnoreCase))
                {
                    accessorRole = "setter";
                }
                else if (declaration.Name.StartsWith("add_", StringComparison.OrdinalIgnoreCase))
                {
                    accessorRole = "adder";
                }
                else if (declaration.Name.StartsWith("remove_", StringComparison.OrdinalIgnoreCase))
                {
                    accessorRole = "remover";
                }
                else if (declaration.Name.StartsWith("raise_", StringComparison.OrdinalIgnoreCase))
                {
                    accessorRole = "raiser";
                }
                else
                {
                    accessorRole = "accessor";
                }

                return accessorDeclaration.ParentMember.Name + "'s " + accessorRole;
            }
            else
            {
                // Any other declaration is shown as its name followed by its lower-cased kind,
                // such as "Foo method".
                return declaration.Name + " " + declaration.Kind.ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Builds a row tooltip such as "Log aspect (provided by the Weaver aspect applied on the
        /// Foo method) enhances the Bar method." The join point description, if any, follows on the
        /// next line.
        /// </summary>
        private static string GetJoinPointText(JoinPointInfo joinPoint, LanguageAdapter languageAdapter)
        {
            StringBuilder sb = new StringBuilder();

            string adviceHyperlink = GetHyperLink(joinPoint.Advice.AdviceDeclaration, languageAdapter);
            sb.Append(adviceHyperlink);
            sb.Append(" aspect ");

            bool aspectIsFromProvider = joinPoint.IsFromAspectProvider;
            ICodeLocation instanceCodeLocation = joinPoint.AspectTarget.AspectInstance.DefinedOn;
            // Because this flag is set to true, the parenthesised location clause is written for
            // every join point, while the provider clause inside it only appears for
            // aspect-provider join points.
            bool hasInstanceCodeLocation = true;

            if (aspectIsFromProvider || hasInstanceCodeLocation )
            {
                sb.Append("(");

                if (aspectIsFromProvider)
                {
                    var aspectCodeLocation = GetHyperLink(joinPoint.Aspect.AspectDeclaration, languageAdapter);
                    sb.Append("provided by the ");
                    sb.Append(aspectCodeLocation);
                    sb.Append(" aspect");
                }

                if (hasInstanceCodeLocation)
                {
                    if (aspectIsFromProvider)
                    {
                        // Separates the provider clause from the location clause when both are
                        // written.
                        sb.Append(" ");
                    }

                    var instHyperlink = GetHyperLink(instanceCodeLocation, languageAdapter);
                    AppendCodeLocationHyperlink(instanceCodeLocation, sb, instHyperlink);

                }
                sb.Append(") ");
            }

            sb.Append("enhances the ");
            sb.Append(GetDeclarationText(joinPoint.TargetDeclaration));
            // AppendLine places the join point description on its own line beneath the sentence.
            sb.AppendLine(".");
            if (!string.IsNullOrEmpty(joinPoint.Description))
            {
                sb.Append(joinPoint.Description);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Convenience overload with no context declaration, so names are not qualified relative to
        /// another declaration.
        /// </summary>
        private static string GetHyperLink([Required] ICodeLocation targetLocation, [Required] LanguageAdapter languageAdapter)
        {
            return GetHyperLink(targetLocation, null, languageAdapter);
        }

        /// <summary>
        /// Returns plain display text for a code location. Declarations give their parameter name
        /// or class-view name, and file locations give just the file name. The type and member
        /// qualifiers are added only when the target's Kind equals contextDeclaration?.Kind and its
        /// declaring type or member differs from the context's.
        /// </summary>
        private static string GetHyperLink([Required] ICodeLocation targetLocation, DeclarationInfo? contextDeclaration, [Required] LanguageAdapter languageAdapter )
        {
            var displayName = "";

            if (targetLocation is DeclarationInfo declId )
            {
                if ( declId.Kind == contextDeclaration?.Kind )
                {

                    // Inside this branch the context's DeclaringType and DeclaringMember are
                    // dereferenced with the null-forgiving operator, so a matching-kind context is
                    // expected to carry both.
                    if ( declId.DeclaringType != null && !contextDeclaration.DeclaringType!.Equals( declId.DeclaringType ) )
                    {
                        displayName += declId.DeclaringType.TypeName;
                        displayName += ".";
                    }

                    if ( declId.DeclaringMember != null && !contextDeclaration.DeclaringMember!.Equals( declId.DeclaringMember ) )
                    {
                        displayName += declId.DeclaringMember.MemberName;
                        displayName += ".";
                    }

                }

                if ( declId is ParameterDeclarationInfo parameterDeclarationInfo )
                {
                    displayName += parameterDeclarationInfo.ParameterName;
                }
                else
                {

                    // Class-view names are shortened the same way as aspect class names, dropping
                    // a trailing "Attribute".
                    displayName += RemoveSuffix( languageAdapter.GetClassViewName( declId, ClassViewNameOptions.None ), _attributeSuffix );

                }
            }
            else
            {
                // Any location that is not a DeclarationInfo must be a FileLocation, or this cast
                // throws InvalidCastException; only the file name is shown, without its directory.
                displayName = Path.GetFileName(((FileLocation) targetLocation).File);
            }

            return displayName;
        }

        /// <summary>
        /// Removes the suffix once, only at the end; a name equal to the suffix itself becomes an
        /// empty string.
        /// </summary>
        private static string RemoveSuffix(string className, string suffix)
        {
            if (className.EndsWith(suffix))
            {
                className = className.Substring(0, className.Length - suffix.Length);
            }

            return className;
        }

        /// <summary>
        /// Declarations read as "applied on the X method", using the lower-cased kind, while file
        /// locations read as "defined in File.cs".
        /// </summary>
        private static void AppendCodeLocationHyperlink(ICodeLocation codeLocation, StringBuilder builder, string instanceHyperLink )
        {
            if ( codeLocation is DeclarationInfo declarationIdentity )
            {
                builder.Append("applied on the ");
                builder.Append( instanceHyperLink );
                builder.Append(" " +declarationIdentity.Kind.ToString().ToLower());
            }
            else
            {
                builder.Append("defined in ");
                builder.Append( instanceHyperLink );

            }
        }

        /// <summary>
        /// Returns an already completed task whose result is null, so no notification hub is
        /// provided for any project.
        /// </summary>
        public Task<NotificationHubInfo?> GetNotificationHubInfoAsync(Guid projectGuid, CancellationToken cancellationToken)
        {
            return Task.FromResult<NotificationHubInfo?>(null);
        }

        /// <summary>
        /// Holds one join point's row texts and tooltip between the ordinal sort and the grouping;
        /// it is built only inside the details query.
        /// </summary>
        private class CodeLensTransformationDetail
        {
            public string? AspectClass { get; init; }
            public string? TargetDeclaration { get; init; }
            public string? AspectOrigin { get; init; }
            public string? Transformation { get; init; }
            public string? ToolTip { get; init; }
        }
    }
}
