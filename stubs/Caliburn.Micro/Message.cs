// A small replacement for the Caliburn.Micro package, which is not available here.
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.caliburnproject.org", "Caliburn.Micro")]

namespace Caliburn.Micro
{
    // cal:Message.Attach="[Event KeyDown] = [Action ControllerIpKeyDown($eventArgs)]"
    public static class Message
    {
        public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached("Attach",
            typeof(string), typeof(Message), new PropertyMetadata(null, OnAttachChanged));

        public static string GetAttach(DependencyObject element) => (string)element.GetValue(AttachProperty);

        public static void SetAttach(DependencyObject element, string value) => element.SetValue(AttachProperty, value);

        // Метод вызывается на DataContext элемента, который поднял событие
        private static void OnAttachChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            // Only one event-action pair is read here, passing either $eventArgs or nothing.
            // Caliburn.Micro also parses several messages split by ';' and other parameter forms.
            var match = Regex.Match((string)e.NewValue, @"\[Event (\w+)\]\s*=\s*\[Action (\w+)\((.*)\)\]");
            var eventInfo = element.GetType().GetEvent(match.Groups[1].Value);
            var methodName = match.Groups[2].Value;
            var passEventArgs = match.Groups[3].Value == "$eventArgs";
            Action<object, EventArgs> action = (sender, eventArgs) =>
            {
                var viewModel = ((FrameworkElement)sender).DataContext;
                viewModel.GetType().GetMethod(methodName)
                    .Invoke(viewModel, passEventArgs ? new object[] { eventArgs } : null);
            };
            eventInfo.AddEventHandler(element,
                Delegate.CreateDelegate(eventInfo.EventHandlerType, action.Target, action.Method));
        }
    }
}
