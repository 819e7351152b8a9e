/*
 * Builds the WPF content shown in an editor Quick Info tooltip, which describes how PostSharp
 * aspects enhance a code element and how many lines of code they save. The public
 * GetQuickInfoContentAsync asks the private builder for a flat list of UI groups, stacks them in
 * one panel and restyles the hosting list items once they load. The builder walks the element and
 * its children recursively through AddDeclarationText. That method sorts each element's aspects
 * into join points, aspect targets and annotations and renders each kind with its own Add*Text
 * method. Every renderer adds to one lines-of-code total passed by ref, and the header reports
 * that total. Hyperlinks in the text call OnNavigate, which closes the tooltip and then navigates
 * to the clicked location.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Abstractions.DependencyInjection;
using PostSharp.VisualStudio.Abstractions.Model.Code;
using PostSharp.VisualStudio.Abstractions.Options;
using PostSharp.VisualStudio.Abstractions.Services;
using PostSharp.VisualStudio.Abstractions.Services.Language;
using PostSharp.VisualStudio.SollaRen.Model.Aspects;
using PostSharp.VisualStudio.SollaRen.View.QuickInfo;
using PostSharp.Settings;
using PostSharp.Settings.Abstractions;
using PostSharp.VisualStudio.Abstractions.Resources;

namespace PostSharp.VisualStudio.SollaRen.Services.QuickInfo
{
    /// <summary>
    /// Exported both as the Quick Info content provider and as an auto-start service, so its
    /// imports are resolved as part of startup.
    /// </summary>
    [ThreadAffine]
    [AutoExportService( typeof(IAsyncAutoStartService), typeof(IQuickInfoContentProvider) ), Shared]
    internal class QuickInfoContentProvider : AsyncInitializedObject, IQuickInfoContentProvider, IAsyncAutoStartService
    {
        /// <summary>
        /// Font size for the secondary lines: the "more lines saved" note and join point
        /// descriptions. The header uses 14 instead.
        /// </summary>
        private const double _fontSize = 11;
        private const int _level2Margin = 22;
        private const int _level3Margin = 27;

        /// <summary>
        /// WPF treats the comma-separated names as a fallback chain, so the second family supplies
        /// glyphs the first one lacks.
        /// </summary>
        private static readonly FontFamily _fontFamily = new FontFamily("Segoe UI, MS UI Gothic");
        /// <summary>
        /// Used with TrimEnd to strip every trailing period from a description before the saving
        /// note and a single period are appended.
        /// </summary>
        private static readonly char[] _trimDot = { '.' };

        /// <summary>
        /// Checks whether a declaration can be navigated to, which decides if GetHyperLink makes a
        /// link, and performs the navigation for declarations.
        /// </summary>
        [Import]
        [Reference]
        private IGoToDeclarationService CodeLocationService { get; set; }

        [Import]
        [Reference]
        private ILanguageService LanguageService { get; set; }

        /// <summary>
        /// Handles navigation to file locations, which are any clicked locations that are not
        /// declarations.
        /// </summary>
        [Import]
        [Reference]
        private IGoToLocationService GoToLocationService { get; set; }

        /// <summary>
        /// ShowLinesOfCodeSaved is read once for the header and again on each
        /// AppendLinesOfCodeAvoided call.
        /// </summary>
        [Import]
        [Reference]
        private IEditorOptions EditorOptions { get; set; }

        /// <summary>
        /// Supplies the current theme colors that GetThemedBrush turns into brushes.
        /// </summary>
        [Import]
        [Reference]
        private IVsUIShell2 Shell2 { get; set; }

        /// <summary>
        /// Wraps the builder's groups in a single QuickInfoStackPanel. When no language adapter
        /// exists, the builder returns nothing and the panel stays empty.
        /// </summary>
        public async Task<object> GetQuickInfoContentAsync(EnhancedCodeElement enhancedCodeElement, Action dismissSessionAction, CancellationToken cancellationToken)
        {
            StackPanel stackPanel = new QuickInfoStackPanel();

            var items = await this.GetQuickInfoContentAsync(enhancedCodeElement, dismissSessionAction, addLogo: true, cancellationToken: cancellationToken);

            foreach (var item in items)
            {
                // Every item the builder returns is a StackPanel, DockPanel or Border, so both
                // casts hold.
                UIElement uiElement = (UIElement) item;
                ((FrameworkElement) uiElement).Loaded += (o, _) =>
                {
                    // Remove the blue background.
                    DependencyObject parent;
                    // The host's visual tree only exists after loading, so this walk from the
                    // element up to the root has to wait for Loaded.
                    for (parent = VisualTreeHelper.GetParent((DependencyObject) o);
                        parent != null;
                        parent = VisualTreeHelper.GetParent((DependencyObject) parent))
                    {
                        // Stops at the list named "lbItems", so only ListBoxItems between the
                        // element and that list get the no-highlight style. If no such list is
                        // found, every ListBoxItem ancestor up to the root is restyled.
                        if (parent is ListBox {Name: "lbItems"})
                            break;
                        if (parent is ListBoxItem listBoxItem)
                            listBoxItem.Style = (Style) XamlResources.Instance["NoHighlightListBoxItemStyle"];
                    }
                };
                stackPanel.Children.Add(uiElement);
            }

            return stackPanel;
        }

        private Task<IList<object>> GetQuickInfoContentAsync([Required] EnhancedCodeElement enhancedCodeElement,
            [Required] Action dismissSessionAction, bool addLogo, CancellationToken cancellationToken)
        {
            // Read once, so the header and the "more lines" note use the same setting.
            var showLinesOfCodeSaved = this.EditorOptions.ShowLinesOfCodeSaved;

            var languageAdapter = this.LanguageService.GetLanguageAdapter(enhancedCodeElement.Declaration);

            List<object> items = new();

            // Without a language adapter no captions can be built, so an empty list is returned
            // after a warning.
            if (languageAdapter == null)
            {
                TraceUtility.TraceWarning("Cannot get language adapter for {0}.", enhancedCodeElement.Declaration);

                return Task.FromResult<IList<object>>(items);
            }

            // Created first, while items is still empty, so its logo DockPanel gets no top margin.
            // The header is added to it last (after the totals are known), yet it still appears at
            // the top.
            var rootItems = AddGroup(items, addLogo: true);
            var totalLinesOfCodeAvoided = 0;

            // The callback captures dismissSessionAction, so any hyperlink click closes this Quick
            // Info session before navigating.
            AddDeclarationText(items, enhancedCodeElement, enhancedCodeElement.DisplayName, languageAdapter,
                (location) => this.OnNavigate(location, dismissSessionAction),
                ref totalLinesOfCodeAvoided, cancellationToken);

            // For types and namespaces, the declaration's own total also counts savings on members
            // that are not listed here.
            if (enhancedCodeElement.Declaration.Kind == DeclarationKind.Type ||
                enhancedCodeElement.Declaration.Kind == DeclarationKind.Namespace)
            {
                // Example: a declared total of 40 with 25 counted in the listed items gives 15,
                // shown as "15 more lines of code saved on members."
                var otherLinesOfCodeAvoided = enhancedCodeElement.Declaration.TotalLinesOfCodeAvoided - totalLinesOfCodeAvoided;

                if (otherLinesOfCodeAvoided > 0 && showLinesOfCodeSaved)
                {
                    AddGroup(items, false).Add(new TextBlock(new Run($"{otherLinesOfCodeAvoided} more lines of code saved on members."))
                    {
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(22, 5, 0, 0),
                        TextWrapping = TextWrapping.WrapWithOverflow,
                        FontFamily = _fontFamily,
                        FontSize = _fontSize,
                        Foreground = this.GetThemedBrush((__VSSYSCOLOREX) __VSSYSCOLOREX3.VSCOLOR_GRAYTEXT),
                    });
                }

                // Replaces the counted sum with the full declared total, so the header above
                // reports 40 in the example, not 25.
                totalLinesOfCodeAvoided = enhancedCodeElement.Declaration.TotalLinesOfCodeAvoided;
            }

            string header;
            // A zero total, or the option turned off, falls back to the header that names no
            // count.
            if (totalLinesOfCodeAvoided > 0 && showLinesOfCodeSaved)
                header = $"You saved {totalLinesOfCodeAvoided} lines of code on this {GetDeclarationName(enhancedCodeElement.Declaration)} thanks to PostSharp:";
            else
                header = $"PostSharp enhances this {GetDeclarationName(enhancedCodeElement.Declaration)}:";

            rootItems.Add(new TextBlock(new Run(header))
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 5, 0, 0),
                TextWrapping = TextWrapping.WrapWithOverflow,
                FontFamily = _fontFamily,
                FontSize = 14,
                Foreground = this.GetThemedBrush((__VSSYSCOLOREX) __VSSYSCOLOREX3.VSCOLOR_GRAYTEXT),
            });

            // An empty Border that only adds 20 units of space below the content.
            items.Add(new Border()
            {
                Margin = new Thickness(0, 0, 0, 20)
            });

            // Returns the items.
            return Task.FromResult<IList<object>>(items);
        }

        /// <summary>
        /// GetVSSysColorEx returns a Win32 color value, and ColorTranslator.FromWin32 makes it
        /// opaque (alpha 255). The opacity then scales the alpha, so 0.5 gives (byte)127.5 = 127.
        /// </summary>
        private Brush GetThemedBrush(__VSSYSCOLOREX colorComponent, double opacity = 1)
        {
            this.Shell2.GetVSSysColorEx((int) colorComponent, out var backgroundColor);
            System.Drawing.Color modelColor = System.Drawing.ColorTranslator.FromWin32((int) backgroundColor);
            return new SolidColorBrush(Color.FromArgb((byte) (opacity * modelColor.A), modelColor.R, modelColor.G, modelColor.B));
        }

        /// <summary>
        /// Async void, because it runs as a click handler. The session is dismissed first in both
        /// branches. Declarations navigate asynchronously, record a usage metric and use the
        /// application-closing token; any other location is cast to FileLocation.
        /// </summary>
        private async void OnNavigate(ICodeLocation location, Action dismissSessionAction)
        {
            dismissSessionAction?.Invoke();

            if (location is DeclarationInfo declaration)
            {
                SettingsServices.Instance.MetricsUtilities.ReportFeatureUsage("QuickInfo.GoToDeclaration");

                await this.CodeLocationService.GoToDeclarationAsync(declaration, ApplicationClosingCancellation.Token);

                return;
            }

            this.GoToLocationService.GoToLocation((FileLocation) location);
        }

        /// <summary>
        /// Adds a new group to roots and returns the children of the group's inner StackPanel, so
        /// callers fill the group through the returned collection.
        /// </summary>
        private static UIElementCollection AddGroup(IList roots, bool addLogo)
        {
            StackPanel stackPanel = new();

            Thickness margin = new(0, 5, 0, 0);
            // With a logo, the icon is docked left in a DockPanel and the StackPanel fills the
            // rest. The 5-unit top margin is applied only if something precedes it in roots.
            if (addLogo)
            {
                DockPanel dockPanel = new();

                if (roots.Count > 0)
                    dockPanel.Margin = margin;

                Image logo = new()
                {
                    Source = ((Image)XamlResources.Instance["PostSharpIcon16"]).Source,
                    Margin = new Thickness(0, 5, 5, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Stretch = Stretch.None
                };
                logo.SetValue(DockPanel.DockProperty, Dock.Left);

                dockPanel.Children.Add(logo);
                dockPanel.Children.Add(stackPanel);

                roots.Add(dockPanel);
            }
            else
            {
                // Groups without a logo always get the 5-unit top margin.
                stackPanel.Margin = margin;
                roots.Add(stackPanel);
            }
            return stackPanel.Children;
        }

        /// <summary>
        /// Gives the lowercase word used in sentences such as "enhances the method". Example: an
        /// accessor named "get_Name" gives "property getter", and the Type kind gives "type".
        /// </summary>
        private static string GetDeclarationName(DeclarationInfo declaration)
        {
            if (declaration.Kind == DeclarationKind.Accessor)
            {
                var memberName = ((AccessorDeclarationInfo) declaration).MemberName;
                if (memberName.StartsWith("get_"))
                    return "property getter";
                if (memberName.StartsWith("set_"))
                    return "property setter";
                if (memberName.StartsWith("add_"))
                    return "event adder";
                if (memberName.StartsWith("remove_"))
                    return "event remover";
                if (memberName.StartsWith("raise_"))
                    return "event raiser";
                // An accessor whose name has none of the prefixes above is called just "accessor".
                return "accessor";
            }

            return declaration.Kind.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Renders one element's join points, aspect targets and annotations in that order, then
        /// recurses into its children. Everything goes into the same items list and the same
        /// running total.
        /// </summary>
        private void AddDeclarationText(List<object> items, EnhancedCodeElement enhancedCodeElement, string declarationName,
            LanguageAdapter languageAdapter, NavigateCallback navigateCallback, ref int totalLinesOfCodeAvoided, CancellationToken cancellationToken)
        {
            // An empty display name falls back to the generic kind word, for example "property
            // setter".
            if (string.IsNullOrEmpty(declarationName))
                declarationName = GetDeclarationName(enhancedCodeElement.Declaration);

            if (enhancedCodeElement.Aspects != null)
            {
                // The capacities are only size hints. Each join point adds two declarations, so
                // that list may grow past its hint.
                List<JoinPointInfo> joinPoints = new(enhancedCodeElement.Aspects.Count);
                List<AspectTargetInfo> targets = new(enhancedCodeElement.Aspects.Count);
                List<DeclarationInfo> declarations = new(enhancedCodeElement.Aspects.Count);
                List<AnnotationInfo> annotations = new();

                // Step 1: Separate aspect instances from aspect providers.
                foreach (var aspect in enhancedCodeElement.Aspects)
                {
                    // Checked once per aspect. Children run through this same method, so
                    // cancellation is also noticed inside nested elements.
                    cancellationToken.ThrowIfCancellationRequested();

                    switch (aspect)
                    {
                        // Both the aspect and the advice declarations are recorded, so an aspect
                        // target from the same aspect is not listed again in step 3. Entries of
                        // other types are ignored.
                        case JoinPointInfo joinPoint:
                            joinPoints.Add(joinPoint);
                            declarations.Add(joinPoint.Aspect.AspectDeclaration);
                            declarations.Add(joinPoint.Advice.AdviceDeclaration);
                            break;
                        case AnnotationInfo annotation:
                            annotations.Add(annotation);
                            break;
                        case AspectTargetInfo target:
                            targets.Add(target);
                            break;
                    }
                }

                // Step 2: Sort and group join points by advice.
                joinPoints.Sort((JoinPointInfo a, JoinPointInfo b) => a.Ordinal.CompareTo(b.Ordinal));

                // This state is shared across the loop and starts fresh for each element, so
                // grouping never spans two elements.
                JoinPointInfo previousJoinPoint = null;
                UIElementCollection itemsCollection = null;

                foreach (var joinPoint in joinPoints)
                {
                    this.AddJoinPointText(items, enhancedCodeElement.Declaration, declarationName, joinPoint,
                        languageAdapter, navigateCallback, ref previousJoinPoint, ref itemsCollection,
                        ref totalLinesOfCodeAvoided);
                }

                // Step 3: Introduced aspect providers.
                foreach (var target in targets)
                {
                    // Skips targets whose aspect declaration was already shown by a join point or
                    // an earlier target, so each aspect appears once per element.
                    if (!declarations.Contains(target.Aspect.AspectDeclaration))
                    {
                        declarations.Add(target.Aspect.AspectDeclaration);
                        this.AddTargetText(items, enhancedCodeElement.Declaration, declarationName,
                            target, languageAdapter, navigateCallback, ref totalLinesOfCodeAvoided);
                    }
                }

                // Step 4: Annotations.
                foreach (var g in annotations.GroupBy(a => a.Description).OrderBy(a => a.Key))
                {
                    this.AddAnnotationText(items, g.First(), ref totalLinesOfCodeAvoided);
                }
            }

            // Step 5: Process children.
            foreach (var childElement in enhancedCodeElement.Children)
            {
                this.AddDeclarationText(items, childElement, childElement.DisplayName, languageAdapter,
                    navigateCallback, ref totalLinesOfCodeAvoided, cancellationToken);
            }
        }


        /// <summary>
        /// Shows one annotation as an indented line of text. Example: "Adds logging." with 3 saved
        /// lines becomes "Adds logging (saving 3 lines of code)."
        /// </summary>
        private void AddAnnotationText(List<object> items, AnnotationInfo annotation, ref int totalLinesOfCodeAvoided)
        {
            // A null description shows nothing, and its saved lines are not counted either.
            if (annotation.Description == null)
                return;

            var text = annotation.Description;

            var uiElements = AddGroup(items, false);
            TextBlock textBlock = new()
            {
                TextWrapping = TextWrapping.WrapWithOverflow,
                FontFamily = _fontFamily,
                Foreground = this.GetThemedBrush((__VSSYSCOLOREX) __VSSYSCOLOREX3.VSCOLOR_GRAYTEXT),
                Margin = new Thickness(22, 0, 0, 0)
            };

            textBlock.Inlines.Add(text.TrimEnd('.'));
            this.AppendLinesOfCodeAvoided(textBlock, annotation.LinesOfCodeAvoided);

            // Counted even when the option hides the saving note, so the header total still
            // includes it.
            totalLinesOfCodeAvoided += annotation.LinesOfCodeAvoided;

            textBlock.Inlines.Add(".");
            uiElements.Add(textBlock);
        }

        /// <summary>
        /// Only adds the display note. Zero adds nothing, and exactly 1 uses the singular "line".
        /// </summary>
        private void AppendLinesOfCodeAvoided(TextBlock textBlock, int linesOfCodeAvoided)
        {
            if (linesOfCodeAvoided != 0 && this.EditorOptions.ShowLinesOfCodeSaved)
            {
                if (linesOfCodeAvoided == 1)
                {
                    textBlock.Inlines.Add(new Italic(new Run(" (saving 1 line of code)")));
                }
                else
                {
                    textBlock.Inlines.Add(new Italic(new Run($" (saving {linesOfCodeAvoided} lines of code)")));
                }
            }
        }

        /// <summary>
        /// Renders one join point. A new group with a header sentence starts whenever the target or
        /// advice differs from the previous join point. The join point's description is then added
        /// as an indented line in the current group.
        /// </summary>
        private void AddJoinPointText(IList roots, DeclarationInfo declaration, string elementName, JoinPointInfo joinPoint,
            LanguageAdapter languageAdapter, NavigateCallback navigateCallback, ref JoinPointInfo previousJoinPoint,
            ref UIElementCollection itemsCollection, ref int totalLinesOfCodeAvoided)
        {
            if (previousJoinPoint == null
                || previousJoinPoint.AspectTarget != joinPoint.AspectTarget
                || previousJoinPoint.Advice != joinPoint.Advice)
            {
                // Stored through the ref parameter, so the following join points with the same
                // target and advice add their descriptions to this group.
                itemsCollection = AddGroup(roots, false);

                StackPanel stackPanel = new() { Orientation = Orientation.Horizontal };
                TextBlock text = new()
                {
                    TextWrapping = TextWrapping.WrapWithOverflow,
                    FontFamily = _fontFamily,
                    Foreground = this.GetThemedBrush((__VSSYSCOLOREX) __VSSYSCOLOREX3.VSCOLOR_GRAYTEXT),
                    Margin = new Thickness(22, 0, 0, 0)
                };
                stackPanel.Children.Add(text);

                // Links to the advice declaration, not the aspect. The caption has no context, so
                // it is never qualified with a declaring type.
                var aspectHyperLink = this.GetHyperLink(joinPoint.Advice.AdviceDeclaration, languageAdapter, navigateCallback, FontWeights.Bold);

                text.Inlines.Add(aspectHyperLink);
                text.Inlines.Add(" aspect ");

                // A join point from an aspect provider gets a "provided by the X aspect" clause
                // linking the providing aspect.
                var isInstanceOnDifferentClass = joinPoint.IsFromAspectProvider;
                var instanceLocation = joinPoint.AspectTarget.AspectInstance.DefinedOn;
                // Adds an "applied on"/"defined in" clause when the aspect instance sits somewhere
                // other than the declaration being described. Example: "Log aspect (provided by
                // the Trace aspect applied on the Foo type) enhances the method."
                var isDefinedOnDifferentClass = declaration != null && !instanceLocation.Equals(declaration);

                if (isInstanceOnDifferentClass || isDefinedOnDifferentClass)
                {
                    text.Inlines.Add("(");
                    if (isInstanceOnDifferentClass)
                    {
                        var instanceHyperLink = this.GetHyperLink(joinPoint.Aspect.AspectDeclaration, languageAdapter, navigateCallback, FontWeights.Bold);
                        text.Inlines.Add("provided by the ");
                        text.Inlines.Add(instanceHyperLink);
                        text.Inlines.Add(" aspect");
                    }

                    if (isDefinedOnDifferentClass)
                    {
                        if (isInstanceOnDifferentClass)
                        {
                            text.Inlines.Add(" ");
                        }

                        Inline codeLocationHyperlink = this.GetHyperLink(instanceLocation, languageAdapter, navigateCallback, FontWeights.Bold);
                        AppendCodeLocationHyperlink(instanceLocation, text, codeLocationHyperlink);
                    }

                    text.Inlines.Add(") ");
                }

                text.Inlines.Add("enhances the ");
                text.Inlines.Add(new Run(elementName.ToLowerInvariant()));

                // The target's saved lines are added once, for the group header, and not again for
                // later join points in the same group.
                this.AppendLinesOfCodeAvoided(text, joinPoint.AspectTarget.LinesOfCodeAvoided);
                totalLinesOfCodeAvoided += joinPoint.AspectTarget.LinesOfCodeAvoided;

                text.Inlines.Add(".");
                // Tag badges go after the sentence in the same horizontal panel.
                AddTags(joinPoint.AspectTarget, stackPanel);

                itemsCollection.Add(stackPanel);
            }

            // Descriptions use the deeper 27-unit indent. An empty description adds neither a line
            // nor its saved lines.
            if (!string.IsNullOrEmpty(joinPoint.Description))
            {
                TextBlock text = new()
                {
                    FontSize = _fontSize,
                    FontFamily = _fontFamily,
                    Foreground = this.GetThemedBrush((__VSSYSCOLOREX) __VSSYSCOLOREX3.VSCOLOR_GRAYTEXT),
                    Margin = new Thickness(27, 0, 0, 0)
                };
                text.Inlines.Add(joinPoint.Description.TrimEnd(_trimDot));
                totalLinesOfCodeAvoided += joinPoint.LinesOfCodeAvoided;
                this.AppendLinesOfCodeAvoided(text, joinPoint.LinesOfCodeAvoided);
                text.Inlines.Add(".");
                itemsCollection.Add(text);
            }

            // Remembered, so the next call can decide whether to continue this group.
            previousJoinPoint = joinPoint;
        }

        /// <summary>
        /// Declarations read as "applied on the Foo type". Any other location reads as "defined in
        /// File.cs".
        /// </summary>
        private static void AppendCodeLocationHyperlink(ICodeLocation codeLocation, TextBlock textBlock, Inline instanceHyperLink)
        {
            if (codeLocation is DeclarationInfo declarationInfo)
            {
                textBlock.Inlines.Add("applied on the ");
                textBlock.Inlines.Add(instanceHyperLink);
                textBlock.Inlines.Add(" " + declarationInfo.Kind.ToString().ToLower());
            }
            else
            {
                textBlock.Inlines.Add("defined in ");
                textBlock.Inlines.Add(instanceHyperLink);
            }
        }

        /// <summary>
        /// Calls the full overload with no context declaration, so the caption is never qualified
        /// by its declaring type or member.
        /// </summary>
        private Inline GetHyperLink([Required] ICodeLocation targetLocation, [Required] LanguageAdapter languageAdapter,
            [Required] NavigateCallback navigateCallback, FontWeight fontWeight)
        {
            var h = this.GetHyperLink(targetLocation, null, languageAdapter, navigateCallback, fontWeight);
            return h;
        }

        /// <summary>
        /// Builds a bold caption for a location, wrapped in a clickable Hyperlink only when
        /// navigation is possible. Otherwise it returns a plain Run.
        /// </summary>
        private Inline GetHyperLink([Required] ICodeLocation targetLocation, DeclarationInfo contextDeclaration, [Required] LanguageAdapter languageAdapter,
            [Required] NavigateCallback navigateCallback, FontWeight fontWeight)
        {
            DeclarationInfo targetDeclaration;
            ParameterDeclarationInfo targetParameter;
            string caption = "";
            bool dx;
            if ((object) (targetDeclaration = targetLocation as DeclarationInfo) != null)
            {
                // A qualifying prefix is added only when target and context are the same kind.
                // Example: context method in type A, target method in type B gives "B." plus the
                // method's name.
                if (contextDeclaration != null && targetDeclaration.Kind == contextDeclaration.Kind)
                {
                    if (targetDeclaration.DeclaringType != null && !object.Equals(contextDeclaration.DeclaringType, targetDeclaration.DeclaringType))
                    {
                        caption += targetDeclaration.DeclaringType.TypeName;
                        caption += ".";
                    }

                    if (targetDeclaration.DeclaringMember != null && !object.Equals(contextDeclaration.DeclaringMember, targetDeclaration.DeclaringMember))
                    {
                        caption += targetDeclaration.DeclaringMember.MemberName;
                        caption += ".";
                    }
                }
                
                // Decides below whether the caption becomes a link or stays plain text.
                dx = this.CodeLocationService.IsGoToDeclarationAvailable(targetDeclaration);
                if ((object) (targetParameter = targetLocation as ParameterDeclarationInfo) != null)
                {
                    caption += targetParameter.ParameterName;
                }
                else
                {
                    // The class-view name comes without its namespace, and a trailing "Attribute"
                    // is dropped. Example: "LogAttribute" shows as "Log".
                    caption += RemoveSuffix(languageAdapter.GetClassViewName(targetDeclaration, ClassViewNameOptions.ExcludeNamespace), "Attribute");
                }
            }
            else
            {
                // File locations are always linked and show only the file name, without its
                // directory.
                caption = Path.GetFileName(((FileLocation) targetLocation).File);
                dx = true;
            }

            Run run = new(caption)
            {
                FontWeight = fontWeight,
            };

            Inline result;
            if (!dx)
            {
                result = run;
            }
            else
            {
                Hyperlink quickInfoRunHyperLink = new(run)
                {
                    Foreground = this.GetThemedBrush(__VSSYSCOLOREX.VSCOLOR_PANEL_HYPERLINK),
                    
                };
                // The click passes the original location, so OnNavigate can tell declarations from
                // files.
                quickInfoRunHyperLink.Click += (object _, RoutedEventArgs _) => navigateCallback(targetLocation);
                result = quickInfoRunHyperLink;
            }

            return result;
        }

        /// <summary>
        /// Removes at most one trailing occurrence. A name equal to the suffix becomes an empty
        /// string.
        /// </summary>
        private static string RemoveSuffix(string className, string suffix)
        {
            if (className.EndsWith(suffix))
                className = className.Substring(0, className.Length - (suffix.Length));

            return className;
        }

        /// <summary>
        /// Renders an aspect target that has no join point of its own as one group with one
        /// sentence. Unlike join point headers, it passes the declaration as context, so the
        /// location caption may be qualified.
        /// </summary>
        private void AddTargetText(IList roots, DeclarationInfo declaration, string elementName, AspectTargetInfo target,
            LanguageAdapter languageAdapter, NavigateCallback navigateCallback, ref int totalLinesOfCodeAvoided)
        {
            var uiElements = AddGroup(roots, false);
            
            StackPanel stackPanel = new() {Orientation = Orientation.Horizontal};
            TextBlock text = new()
            {
                TextWrapping = TextWrapping.WrapWithOverflow,
                FontFamily = _fontFamily,
                Foreground = this.GetThemedBrush((__VSSYSCOLOREX) __VSSYSCOLOREX3.VSCOLOR_GRAYTEXT),
                Margin = new Thickness(22, 0, 0, 0)
            };
            stackPanel.Children.Add(text);

            var aspectHyperLink = this.GetHyperLink(target.Aspect.AspectDeclaration, languageAdapter, navigateCallback, FontWeights.Bold);

            text.Inlines.Add(aspectHyperLink);
            text.Inlines.Add(" aspect ");

            // The location clause appears only when the aspect instance is defined on something
            // other than the described declaration.
            if (declaration != null && !target.AspectInstance.DefinedOn.Equals(declaration))
            {
                text.Inlines.Add("(");
                Inline codeLocationHyperlink = this.GetHyperLink(target.AspectInstance.DefinedOn, declaration,
                    languageAdapter, navigateCallback, FontWeights.Bold);
                AppendCodeLocationHyperlink(target.AspectInstance.DefinedOn, text, codeLocationHyperlink);
                text.Inlines.Add(") ");
            }

            text.Inlines.Add("enhances the ");
            text.Inlines.Add(elementName.ToLowerInvariant());
            // Tags are separate panel children, so adding them before the saving note still places
            // them after the whole sentence.
            AddTags(target, stackPanel);

            this.AppendLinesOfCodeAvoided(text, target.LinesOfCodeAvoided);
            totalLinesOfCodeAvoided += target.LinesOfCodeAvoided;

            text.Inlines.Add(".");
            
            uiElements.Add(stackPanel);
        }

        /// <summary>
        /// Tags is a single string split on spaces. Each word becomes a badge whose colors invert
        /// the info tooltip colors, with the background at half opacity.
        /// </summary>
        private void AddTags(AspectTargetInfo target, StackPanel stackPanel)
        {
            if (target.Tags != null)
            {
                foreach (string tag in target.Tags.Split(' '))
                {
                    var textBlock = new TextBlock()
                    {
                        Background = this.GetThemedBrush((__VSSYSCOLOREX) __VSSYSCOLOREX3.VSCOLOR_INFOTEXT, 0.5),
                        Foreground = this.GetThemedBrush((__VSSYSCOLOREX) __VSSYSCOLOREX3.VSCOLOR_INFOBACKGROUND),
                        Margin = new Thickness(10, 0, 0, 0),
                        Padding = new Thickness(3, 0, 4, 3),
                        Text = tag
                    };
                    // Only the exact word "premium" gets an explanatory tooltip.
                    if (tag == "premium")
                        textBlock.ToolTip = "This feature is not included in your subscription, but you can enhance up to 1,000 lines of code with premium features for free.";

                    stackPanel.Children.Add(textBlock);
                }
            }
        }

        /// <summary>
        /// Auto-start finishes once this object's asynchronous initialization has completed.
        /// </summary>
        Task IAsyncAutoStartService.StartServiceAsync(CancellationToken cancellationToken)
        {
            return this.WhenInitializedAsync(cancellationToken);
        }
    }
}
