using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using PostSharp.VisualStudio.Package.Services.Configuration;

namespace PostSharp.VisualStudio.Package.View.Controls
{
    /// <summary>
    /// The mark of a product of the learning hub: its name, drawn in the given brush.
    /// </summary>
    public class ProductIcon : ContentControl
    {
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            nameof(Color), typeof(Brush), typeof(ProductIcon), new PropertyMetadata( null, OnChanged ) );

        public static readonly DependencyProperty ProductTypeProperty = DependencyProperty.Register(
            nameof(ProductType), typeof(LearningHubProduct), typeof(ProductIcon), new PropertyMetadata( LearningHubProduct.None, OnChanged ) );

        public Brush? Color
        {
            get => (Brush?) this.GetValue( ColorProperty );
            set => this.SetValue( ColorProperty, value );
        }

        public LearningHubProduct ProductType
        {
            get => (LearningHubProduct) this.GetValue( ProductTypeProperty );
            set => this.SetValue( ProductTypeProperty, value );
        }

        private static void OnChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            var icon = (ProductIcon) d;
            icon.Content = new Viewbox { Child = new TextBlock { Text = icon.ProductType.ToString(), Foreground = icon.Color ?? Brushes.Gray } };
        }
    }

    /// <summary>
    /// A hint shown under the choices while <see cref="IsOpen"/> is set.
    /// </summary>
    public class Tooltip : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(Tooltip), new PropertyMetadata( false, ( d, _ ) => ( (Tooltip) d ).Update() ) );

        public Tooltip()
        {
            this.Content = new TextBlock { Text = "You can change this choice later in the Learning Hub.", TextWrapping = TextWrapping.Wrap };
            this.Update();
        }

        public bool IsOpen
        {
            get => (bool) this.GetValue( IsOpenProperty );
            set => this.SetValue( IsOpenProperty, value );
        }

        private void Update() => this.Visibility = this.IsOpen ? Visibility.Visible : Visibility.Collapsed;
    }
}

namespace PostSharp.VisualStudio.Package.LearningHub
{
    /// <summary>
    /// Checks a choice of the areas of interest when the product of the options is <see cref="TrueGetValue"/>, and
    /// sets the product to <see cref="SetValue"/> when the choice is checked.
    /// </summary>
    public sealed class LearningHubOptionsAreOfInterestConverter : MarkupExtension, IValueConverter
    {
        public LearningHubProduct TrueGetValue { get; set; }

        public LearningHubProduct SetValue { get; set; }

        public override object ProvideValue( IServiceProvider serviceProvider ) => this;

        public object Convert( object value, Type targetType, object parameter, CultureInfo culture ) => value is LearningHubProduct product && product == this.TrueGetValue;

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) => value is true ? this.SetValue : Binding.DoNothing;
    }
}
