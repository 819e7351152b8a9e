using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PostSharp.Settings.Wizard
{
    /// <summary>
    /// The first page of a setup: it greets the user.
    /// </summary>
    public class WelcomePage : WizardPage
    {
        public WelcomePage( IWizardController controller ) : base( controller, null, "Welcome" )
        {
            this.Label = "Welcome";
            this.Content = new TextBlock
            {
                Text = "Thank you for installing the tools. The next pages set them up for you.", TextWrapping = TextWrapping.Wrap
            };
        }
    }

    /// <summary>
    /// A page that shows a message, and optionally more content below it.
    /// </summary>
    public class MessagePage : WizardPage
    {
        private readonly bool _isLastPage;

        /// <param name="message">The text of the page.</param>
        /// <param name="details">More content shown below the text, or null.</param>
        /// <param name="isLastPage">Whether Next closes the wizard.</param>
        /// <param name="isError">Whether the message tells of a failure.</param>
        /// <param name="canGoBack">Whether the page may be left for the previous one; the wizard only goes forward.</param>
        public MessagePage( IWizardController controller, string message, object? details, bool isLastPage, bool isError, bool canGoBack )
            : base( controller )
        {
            this._isLastPage = isLastPage;

            var panel = new StackPanel();
            panel.Children.Add( new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = isError ? Brushes.Red : SystemColors.ControlTextBrush } );

            if ( details != null )
            {
                panel.Children.Add( new ContentControl { Content = details } );
            }

            this.Content = panel;
        }

        public override Task OnNextAsync()
        {
            if ( this._isLastPage )
            {
                this.Controller.Close( true );

                return Task.CompletedTask;
            }

            return base.OnNextAsync();
        }
    }
}
