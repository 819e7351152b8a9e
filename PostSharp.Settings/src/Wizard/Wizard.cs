/*
 * Hosts wizard pages in a single control: each process's parts are flattened into one ordered
 * list, and the page at the current index is shown above a Next button. The button calls the
 * current page's OnNextAsync, whose default calls MoveNext. A page can instead call BranchAsync to
 * replace the pages that follow it, or Close to end the wizard, which sets DialogResult and raises
 * Finished. The button's enabled state is re-read from the page each time a page that raises
 * PropertyChanged reports a change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.Settings.Wizard
{
    /// <summary>
    /// Control that runs wizard processes: it asks each process for its parts and shows their pages one after the other.
    /// </summary>
    public class Wizard : UserControl, IWizardController
    {
        private readonly List<WizardPage> _pages = new();
        private readonly ContentControl _pageHost = new();
        private readonly Button _nextButton = new() { Content = "Next", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 75 };
        /// <summary>
        /// Minus one means no page is shown yet, so CurrentPage is null until StartAsync moves to
        /// the first page.
        /// </summary>
        private int _current = -1;

        public Wizard()
        {
            var panel = new DockPanel();
            DockPanel.SetDock( this._nextButton, Dock.Bottom );
            panel.Children.Add( this._nextButton );
            panel.Children.Add( this._pageHost );
            this.Content = panel;
            // NextAsync passes the click to the page only while the page reports NextButtonEnabled
            // as true.
            this._nextButton.Click += async ( _, _ ) => await this.NextAsync();
        }

        public bool? DialogResult { get; private set; }

        /// <summary>Raised when the wizard is closed, after its last page or when a page closes it.</summary>
        public event EventHandler? Finished;

        public BrandingResources? Resources { get; private set; }

        public IReadOnlyList<WizardPage> Pages => this._pages;

        public WizardPage? CurrentPage => this._current >= 0 && this._current < this._pages.Count ? this._pages[this._current] : null;

        /// <summary>
        /// Recursive, so sequences may nest to any depth: a sequence of page A and a sequence of B
        /// and C yields A, B, C. Any other part type throws.
        /// </summary>
        private static IEnumerable<WizardPage> Flatten( IWizardPart part )
            => part switch
            {
                WizardPage page => new[] { page },
                WizardPartSequence sequence => sequence.Parts.SelectMany( Flatten ),
                _ => throw new ArgumentOutOfRangeException( nameof(part), $"Unknown wizard part: {part.GetType()}." )
            };

        public async Task StartAsync( BrandingResources resources, IEnumerable<IWizardProcess> processes )
        {
            this.Resources = resources;
            this._pages.Clear();

            // Processes are awaited one at a time, so the pages keep the order of the processes.
            foreach ( var process in processes.ToList() )
            {
                this._pages.AddRange( ( await process.GetPartsAsync( this ) ).SelectMany( Flatten ) );
            }

            // Resetting to minus one makes MoveNext show the first page. With no pages, MoveNext
            // closes the wizard at once with true.
            this._current = -1;
            this.MoveNext();
        }

        /// <summary>What the Next button does: the current page goes on, if it allows it.</summary>
        public Task NextAsync()
            => this.CurrentPage is { NextButtonEnabled: true } page ? page.OnNextAsync() : Task.CompletedTask;

        private void OnPagePropertyChanged( object? sender, PropertyChangedEventArgs e )
            => this._nextButton.IsEnabled = this.CurrentPage?.NextButtonEnabled ?? false;

        public bool MoveNext()
        {
            // Moving past the last page closes the wizard with true instead of failing. For
            // example, with 3 pages and index 2, 3 >= 3 closes it.
            if ( this._current + 1 >= this._pages.Count )
            {
                this.Close( true );
                return false;
            }

            // Unsubscribing here means only the shown page drives the button.
            if ( this.CurrentPage is INotifyPropertyChanged previous )
            {
                previous.PropertyChanged -= this.OnPagePropertyChanged;
            }

            this._current++;
            this._pageHost.Content = this.CurrentPage;
            // OnActivated runs before the button state is read. ProgressPage sets
            // NextButtonEnabled to false before its first await, so the button starts disabled.
            this.CurrentPage!.OnActivated();
            this._nextButton.IsEnabled = this.CurrentPage.NextButtonEnabled;

            if ( this.CurrentPage is INotifyPropertyChanged current )
            {
                current.PropertyChanged += this.OnPagePropertyChanged;
            }

            return true;
        }

        public Task BranchAsync( IWizardPart part )
        {
            // Drops every page after the current one. For example, with 5 pages and index 1, it
            // removes 3 pages (indices 2 to 4), then moves to the branch's first page. An empty
            // branch closes the wizard.
            this._pages.RemoveRange( this._current + 1, this._pages.Count - this._current - 1 );
            this._pages.AddRange( Flatten( part ) );
            this.MoveNext();

            return Task.CompletedTask;
        }

        public void Close( bool result )
        {
            this.DialogResult = result;
            // Clearing the host removes the page from view; the index is left as it was.
            this._pageHost.Content = null;
            this.Finished?.Invoke( this, EventArgs.Empty );
        }
    }

    /// <summary>
    /// A page of a wizard. The Next button of the wizard is enabled by <see cref="NextButtonEnabled"/> and calls <see cref="OnNextAsync"/>.
    /// </summary>
    public abstract class WizardPage : UserControl, IWizardPart
    {
        /// <summary>A page that the designer creates; it has no wizard.</summary>
        protected WizardPage() => this.Controller = null!;

        protected WizardPage( IWizardController controller ) => this.Controller = controller;

        protected WizardPage( IWizardController controller, IWizardProcess? process, string? caption ) : this( controller )
        {
            this.Process = process;
            this.Caption = caption;
        }

        public IWizardController Controller { get; }

        public IWizardProcess? Process { get; }

        public string? Caption { get; set; }

        public string? Label { get; set; }

        public virtual bool NextButtonEnabled { get; set; } = true;

        public virtual void OnActivated() { }

        public virtual Task OnNextAsync()
        {
            // The default Next moves on. ProgressPage overrides this to close the wizard once its
            // tasks have run.
            this.Controller.MoveNext();

            return Task.CompletedTask;
        }
    }
}
