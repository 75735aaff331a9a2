// Stand-in for the phone: the UI thread, Preferences, SecureStorage (a plain file in place of the keystore),
// handlers and alerts that a platform gives a MAUI app.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace DorvaRa.Device;

public sealed class Phone : IKeyedServiceProvider
{
    private readonly PhoneDispatcher _dispatcher = new();
    private bool _alertShown;
    private IServiceProvider _appServices = null!;
    private MauiContext _context = null!;

    /// <summary>
    /// By default, an alert resolves at once as cancelled and no prompt waits for the user, unlike
    /// DisplayAlert on a device.
    /// </summary>
    public Func<AlertArguments, Task<bool>> Alert { get; set; } = _ => Task.FromResult(false);

    public Shell Shell { get; private set; } = null!;

    public static async Task<Phone> StartAsync(string preferencesPath)
    {
        var phone = new Phone();
        DispatcherProvider.SetCurrent(phone._dispatcher);
        typeof(Preferences).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new FilePreferences(preferencesPath)]);
        typeof(SecureStorage).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [new FilePreferences(Path.ChangeExtension(preferencesPath, ".secure.json"))]);
        await phone.RunAsync(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            phone._appServices = mauiApp.Services;
            phone._context = new MauiContext(phone);
            var app = mauiApp.Services.GetRequiredService<IApplication>();
            var window = (Window)app.CreateWindow(new ActivationState(phone._context));
            phone.Attach(window);
            phone.Shell = (Shell)window.Page!;
            phone.Shell.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Shell.CurrentItem))
                {
                    phone.Show();
                }
            };
            phone.Show();
            return Task.CompletedTask;
        });
        return phone;
    }

    public Task RunAsync(Func<Task> action)
    {
        var started = new TaskCompletionSource<Task>();
        _dispatcher.Dispatch(() => started.SetResult(Run()));
        return started.Task.Unwrap();

        async Task Run() => await action();
    }

    public async Task WhenIdleAsync()
    {
        do
        {
            await RunAsync(() => Task.Delay(50));
        }
        while (_dispatcher.Context.Pending > 0 && !_alertShown);
    }

    public void Show()
    {
        var content = (IShellContentController?)Shell.CurrentItem?.CurrentItem?.CurrentItem;
        content?.GetOrCreateContent();
        Attach(Shell);
    }

    private void Attach(Element element)
    {
        if (element.Handler is null)
        {
            // These handlers create a bare object in place of a native view, so property changes
            // reach no platform control and nothing is drawn.
            IElementHandler handler = element is IView ? new StubViewHandler() : new StubElementHandler();
            handler.SetMauiContext(_context);
            element.Handler = handler;
        }

        if (element is ItemsView list)
        {
            ShowCards(list);
        }

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().ToList())
        {
            Attach(child);
        }
    }

    private static void ShowCards(ItemsView list)
    {
        var items = list.ItemsSource?.Cast<object>().ToList() ?? [];
        foreach (var card in list.LogicalChildren.Where(card => !items.Contains(card.BindingContext)).ToList())
        {
            list.RemoveLogicalChild(card);
            card.Handler?.DisconnectHandler();
        }

        for (var index = 0; index < items.Count; index++)
        {
            if (list.LogicalChildren.All(card => card.BindingContext != items[index]))
            {
                var card = (Element)list.ItemTemplate.CreateContent();
                card.BindingContext = items[index];
                list.InsertLogicalChild(index, card);
            }
        }
    }

    public object? GetService(Type serviceType) => _appServices.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        serviceKey is "Microsoft.Maui.Controls.DisplayAlert"
            ? new Func<Page, AlertArguments, Task<bool>>(async (_, arguments) =>
            {
                _alertShown = true;
                try
                {
                    return await Alert(arguments);
                }
                finally
                {
                    _alertShown = false;
                }
            })
            : ((IKeyedServiceProvider)_appServices).GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}.");

    private sealed class StubElementHandler() : ElementHandler<IElement, object>(new PropertyMapper<IElement, StubElementHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class StubViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, StubViewHandler>())
    {
        protected override object CreatePlatformView() => new();
    }

    private sealed class PhoneDispatcher : IDispatcher, IDispatcherProvider
    {
        private readonly BlockingCollection<Action> _queue = new();
        private readonly Thread _thread;

        public PhoneSynchronizationContext Context { get; }

        public PhoneDispatcher()
        {
            Context = new PhoneSynchronizationContext(this);
            _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        public bool IsDispatchRequired => Thread.CurrentThread != _thread;

        public bool Dispatch(Action action)
        {
            _queue.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new PhoneTimer(this);

        public IDispatcher GetForCurrentThread() => this;

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    // An exception from a queued action is printed and the loop continues, whereas
                    // on a device an unhandled exception on the UI thread ends the app.
                    action();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }
    }

    private sealed class PhoneSynchronizationContext(IDispatcher dispatcher) : SynchronizationContext
    {
        private int _pending;

        public int Pending => _pending;

        public override void OperationStarted() => Interlocked.Increment(ref _pending);

        public override void OperationCompleted() => Interlocked.Decrement(ref _pending);

        public override void Post(SendOrPostCallback callback, object? state) => dispatcher.Dispatch(() => callback(state));

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class PhoneTimer(IDispatcher dispatcher) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; }

        public bool IsRunning => _timer is not null;

        public event EventHandler? Tick;

        public void Start() => _timer ??= new Timer(_ => dispatcher.Dispatch(OnTick), null, Interval, Interval);

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (!IsRunning)
            {
                return;
            }

            if (!IsRepeating)
            {
                Stop();
            }

            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    private sealed class FilePreferences(string path) : IPreferences, ISecureStorage
    {
        private readonly Dictionary<string, string> _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
            : [];

        /// <summary>
        /// sharedName is ignored by every member, so all named stores share one dictionary and
        /// file, unlike MAUI Preferences, where each sharedName is a separate container.
        /// </summary>
        public bool ContainsKey(string key, string? sharedName) => _values.ContainsKey(key);

        public void Remove(string key, string? sharedName) => Remove(key);

        public void Clear(string? sharedName)
        {
            _values.Clear();
            Save();
        }

        public void Set<T>(string key, T value, string? sharedName)
        {
            _values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            Save();
        }

        public T Get<T>(string key, T defaultValue, string? sharedName) =>
            _values.TryGetValue(key, out var value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

        public Task<string?> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault(key));

        public Task SetAsync(string key, string value)
        {
            Set(key, value, null);
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            var removed = _values.Remove(key);
            Save();
            return removed;
        }

        public void RemoveAll() => Clear(null);

        private void Save() => File.WriteAllText(path, JsonSerializer.Serialize(_values));
    }
}
