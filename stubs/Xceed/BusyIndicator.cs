// Stand-in for the Extended WPF Toolkit, which is not served here: only the BusyIndicator the setup
// tool uses, showing its busy content over its content while IsBusy is set.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));

        public static readonly DependencyProperty BusyContentProperty =
            DependencyProperty.Register("BusyContent", typeof(object), typeof(BusyIndicator), new PropertyMetadata(null));

        public static readonly DependencyProperty BusyContentTemplateProperty =
            DependencyProperty.Register("BusyContentTemplate", typeof(DataTemplate), typeof(BusyIndicator), new PropertyMetadata(null));

        public BusyIndicator()
        {
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(IsEnabledProperty, TemplatedParent("IsBusy", new InverseBooleanConverter()));

            var busy = new FrameworkElementFactory(typeof(ContentPresenter));
            busy.SetBinding(ContentPresenter.ContentProperty, TemplatedParent("BusyContent", null));
            busy.SetBinding(ContentPresenter.ContentTemplateProperty, TemplatedParent("BusyContentTemplate", null));
            // Busy content shows as soon as IsBusy turns true in this stub. The Extended WPF
            // Toolkit's BusyIndicator first waits out its DisplayAfter delay, and it also draws an
            // overlay and a progress bar, which this template lacks.
            busy.SetBinding(VisibilityProperty, TemplatedParent("IsBusy", new BooleanToVisibilityConverter()));
            busy.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busy.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(content);
            grid.AppendChild(busy);
            Template = new ControlTemplate(typeof(BusyIndicator)) { VisualTree = grid };
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public object BusyContent
        {
            get { return GetValue(BusyContentProperty); }
            set { SetValue(BusyContentProperty, value); }
        }

        public DataTemplate BusyContentTemplate
        {
            get { return (DataTemplate)GetValue(BusyContentTemplateProperty); }
            set { SetValue(BusyContentTemplateProperty, value); }
        }

        private static Binding TemplatedParent(string path, IValueConverter converter)
        {
            return new Binding(path) { RelativeSource = RelativeSource.TemplatedParent, Converter = converter };
        }

        private class InverseBooleanConverter : IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return !(bool)value;
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return !(bool)value;
            }
        }
    }
}
