// Stand-in for the MAUI Windows platform: launches the app as MauiWinUIApplication does
// (CreateMauiApp, the App's window with a handler over a Microsoft.UI.Xaml.Window, Created and
// Activated) and gives the pages on screen the handlers the platform would.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Handlers;

namespace Leggio.Host;

sealed class HostApplication(IServiceProvider services, IApplication application) : IPlatformApplication
{
    public IServiceProvider Services { get; } = services;
    public IApplication Application { get; } = application;
}

static class AppHost
{
    public static Window? Window { get; private set; }

    /// <summary>Runs on the UI thread.</summary>
    public static void Launch()
    {
        var mauiApp = LanriRix.Maui.MauiProgram.CreateMauiApp();
        var application = mauiApp.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new HostApplication(mauiApp.Services, application);
        var scope = mauiApp.Services.CreateScope();
        var context = new MauiContext(new WindowServices(scope.ServiceProvider));
        var window = application.CreateWindow(new ActivationState(context));
        var handler = new HostWindowHandler();
        handler.SetMauiContext(context);
        window.Handler = handler;
        Window = window as Window;
        window.Created();
        window.Activated();
    }

    /// <summary>The user switching to another window and back: Deactivated, then Activated.</summary>
    public static void SwitchAway()
    {
        if (Window is not IWindow window) return;
        window.Deactivated();
        window.Activated();
    }

    /// <summary>Closing the window, as the platform does before the process ends.</summary>
    public static void Close()
    {
        if (Window is not IWindow window) return;
        window.Deactivated();
        window.Destroying();
    }
}

/// <summary>The window scope's services, with the dialog delegates MAUI's alert manager looks up by key.</summary>
sealed class WindowServices(IServiceProvider inner) : IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        Dialogs.Service(serviceType, serviceKey) ?? (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey)
        ?? throw new InvalidOperationException($"No service for type '{serviceType}' has been registered with key '{serviceKey}'.");
}

/// <summary>The window handler: its platform view is the stand-in WinUI window.</summary>
sealed class HostWindowHandler() : ElementHandler<IWindow, Microsoft.UI.Xaml.Window>(Mapper)
{
    static readonly PropertyMapper<IWindow, HostWindowHandler> Mapper = new()
    {
        [nameof(IWindow.Content)] = (handler, window) => HostPageHandler.Attach(window.Content, handler.MauiContext!),
    };

    protected override Microsoft.UI.Xaml.Window CreatePlatformElement() => new();

    protected override void ConnectHandler(Microsoft.UI.Xaml.Window platformView)
    {
        if (VirtualView is Window window) window.ModalPushed += OnModalPushed;
    }

    protected override void DisconnectHandler(Microsoft.UI.Xaml.Window platformView)
    {
        if (VirtualView is Window window) window.ModalPushed -= OnModalPushed;
    }

    void OnModalPushed(object? sender, ModalPushedEventArgs e) => HostPageHandler.Attach(e.Modal, MauiContext!);
}

/// <summary>
/// A page on screen gets a handler, as the platform turns every shown page into a platform view
/// (the window's page, a flyout's two panes, a navigation stack's top page, a modal); the views
/// inside a page get none. Navigation requests finish on the UI thread's next turn.
/// </summary>
sealed class HostPageHandler() : ViewHandler<IView, object>(Mapper, Commands)
{
    static readonly PropertyMapper<IView, HostPageHandler> Mapper = new()
    {
        [nameof(IFlyoutView.Flyout)] = (handler, view) => Attach((view as IFlyoutView)?.Flyout, handler.MauiContext!),
        [nameof(IFlyoutView.Detail)] = (handler, view) => Attach((view as IFlyoutView)?.Detail, handler.MauiContext!),
    };

    static readonly CommandMapper<IView, HostPageHandler> Commands = new()
    {
        [nameof(IStackNavigation.RequestNavigation)] = (handler, view, request) =>
        {
            if (view is not IStackNavigation stack || request is not NavigationRequest { NavigationStack: { Count: > 0 } pages }) return;
            Attach(pages[^1], handler.MauiContext!);
            ((BindableObject)view).Dispatcher.Dispatch(() => stack.NavigationFinished(pages));
        },
    };

    protected override object CreatePlatformView() => new();

    public static void Attach(IView? view, IMauiContext context)
    {
        if (view is not Page { Handler: null } page) return;
        var handler = new HostPageHandler();
        handler.SetMauiContext(context);
        page.Handler = handler;
    }
}
