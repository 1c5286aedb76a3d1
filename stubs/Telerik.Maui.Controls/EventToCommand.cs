// Stand-in for Telerik's RadEventToCommandBehavior and its builder hook (UseTelerik).
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace Telerik.Maui.Controls.Compatibility
{
    public static class HostingExtensions
    {
        /// <summary>
        /// Returns the builder unchanged. Telerik's UseTelerik registers the handlers its controls
        /// need.
        /// </summary>
        public static MauiAppBuilder UseTelerik(this MauiAppBuilder builder) => builder;
    }
}

namespace Telerik.Maui.Controls.Compatibility.Common
{
    /// <summary>
    /// Runs Command when the associated view raises the event named EventName, with
    /// CommandParameter when that is set and with the event's args otherwise. Its BindingContext
    /// follows the view's.
    /// </summary>
    public class RadEventToCommandBehavior : Behavior<View>
    {
        public static readonly BindableProperty EventNameProperty = BindableProperty.Create(nameof(EventName), typeof(string), typeof(RadEventToCommandBehavior),
            propertyChanged: (b, o, n) => ((RadEventToCommandBehavior)b).Hook());

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(RadEventToCommandBehavior));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(RadEventToCommandBehavior));

        private View _view;
        private EventInfo _event;
        private Delegate _handler;

        public string EventName { get => (string)GetValue(EventNameProperty); set => SetValue(EventNameProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        protected override void OnAttachedTo(View view)
        {
            base.OnAttachedTo(view);
            _view = view;
            view.BindingContextChanged += OnViewBindingContextChanged;
            SetInheritedBindingContext(this, view.BindingContext);
            Hook();
        }

        protected override void OnDetachingFrom(View view)
        {
            Unhook();
            view.BindingContextChanged -= OnViewBindingContextChanged;
            _view = null;
            SetInheritedBindingContext(this, null);
            base.OnDetachingFrom(view);
        }

        private void OnViewBindingContextChanged(object sender, EventArgs e) => SetInheritedBindingContext(this, _view.BindingContext);

        /// <summary>
        /// Subscribes to the event with a handler built for its delegate type, which passes the
        /// last argument (the event's args) to OnEvent.
        /// </summary>
        private void Hook()
        {
            Unhook();
            if (_view == null || string.IsNullOrEmpty(EventName))
                return;
            _event = _view.GetType().GetEvent(EventName)
                ?? throw new ArgumentException($"{_view.GetType().Name} has no event named {EventName}.");
            var parameters = _event.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression args = parameters.Length == 0 ? Expression.Constant(null) : Expression.Convert(parameters[^1], typeof(object));
            var onEvent = typeof(RadEventToCommandBehavior).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic);
            _handler = Expression.Lambda(_event.EventHandlerType, Expression.Call(Expression.Constant(this), onEvent, args), parameters).Compile();
            _event.AddEventHandler(_view, _handler);
        }

        private void Unhook()
        {
            if (_handler != null)
                _event.RemoveEventHandler(_view, _handler);
            _event = null;
            _handler = null;
        }

        private void OnEvent(object args)
        {
            var parameter = IsSet(CommandParameterProperty) ? CommandParameter : args;
            if (Command?.CanExecute(parameter) == true)
                Command.Execute(parameter);
        }
    }
}
