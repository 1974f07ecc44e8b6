// A small replacement for the Caliburn.Micro package, which is not available here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
    // Связывает элементы вида с методами и свойствами модели по x:Name
    internal static class ViewBinder
    {
        public static void Bind(DependencyObject element, object viewModel)
        {
            if (element is FrameworkElement named && named.Name != "")
            {
                BindByName(named, viewModel);
            }

            foreach (var child in LogicalTreeHelper.GetChildren(element))
            {
                if (child is DependencyObject childElement)
                {
                    Bind(childElement, viewModel);
                }
            }
        }

        private static void BindByName(FrameworkElement element, object viewModel)
        {
            var type = viewModel.GetType();
            // Methods are matched by exact name here, and only buttons get one. Caliburn.Micro
            // also wires methods to other named elements through their default event.
            var method = type.GetMethod(element.Name);
            if (method != null && element is ButtonBase button)
            {
                button.Click += (sender, e) => method.Invoke(viewModel, null);
                if (type.GetProperty("Can" + element.Name) != null)
                {
                    button.SetBinding(UIElement.IsEnabledProperty, "Can" + element.Name);
                }
            }
            else if (type.GetProperty(element.Name) != null)
            {
                // Names with underscores are not read as nested property paths here, as
                // Caliburn.Micro does.
                switch (element)
                {
                    case TextBox _:
                        element.SetBinding(TextBox.TextProperty, new Binding(element.Name)
                            { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                        break;
                    case CheckBox _:
                        element.SetBinding(ToggleButton.IsCheckedProperty,
                            new Binding(element.Name) { Mode = BindingMode.TwoWay });
                        break;
                    case TextBlock _:
                        element.SetBinding(TextBlock.TextProperty, element.Name);
                        break;
                    case Label _:
                        element.SetBinding(ContentControl.ContentProperty, element.Name);
                        break;
                    default:
                        element.SetBinding(UIElement.VisibilityProperty,
                            new Binding(element.Name) { Converter = new BooleanToVisibilityConverter() });
                        break;
                }
            }
        }
    }
}
