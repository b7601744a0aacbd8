// Stand-in for the MaterialDesignThemes library (namespace MaterialDesignThemes.Wpf), which is not
// served here. It holds only what the app uses: BaseTheme (App.InitialTheme) and DialogHost with
// DialogContent and IsOpen (the programming pages' error dialog).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// The app only keeps a value of this type (App.InitialTheme) and names no member.
    /// </summary>
    public enum BaseTheme
    {
    }

    /// <summary>
    /// Shows its DialogContent, on a white panel in its middle, while IsOpen is true, and nothing
    /// while it is false. IsOpen binds two-way by default.
    /// </summary>
    public class DialogHost : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(DialogHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnChanged));

        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            nameof(DialogContent), typeof(object), typeof(DialogHost), new PropertyMetadata(null, OnChanged));

        private readonly Border panel = new Border
        {
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = (DialogHost)d;
            host.panel.Child = host.DialogContent as UIElement;
            host.Content = host.IsOpen ? host.panel : null;
        }
    }
}
