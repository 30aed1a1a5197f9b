// Stand-in for MAUI's BlazorWebView on WebView2 (Microsoft.AspNetCore.Components.WebView.Maui):
// the same XAML surface (HostPage, RootComponents), but the page is served to a browser on
// 127.0.0.1 instead of a WebView2 control. The served Microsoft.AspNetCore.Components.WebView
// WebViewManager runs with the MAUI app's own service provider, its content is served over
// Kestrel and its IPC messages travel over a WebSocket, one tab at a time (the latest to attach;
// the one before is closed). The address is the setting
// ETWMONITOR_WEBVIEW_URL (default http://127.0.0.1:5080; port 0 picks a free one).
using System.Collections.ObjectModel;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }

        public RootComponentsCollection RootComponents { get; } = new();

        /// <summary>What the Windows handler does when the view is connected: serve the host page and mount the root components.</summary>
        internal void Start(IServiceProvider services)
        {
            var hostPage = HostPage ?? "wwwroot/index.html";
            var contentRoot = Path.GetDirectoryName(hostPage) ?? string.Empty;
            var appName = IPlatformApplication.Current?.Application.GetType().Assembly.GetName().Name!;

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ApplicationName = appName,
                ContentRootPath = AppContext.BaseDirectory,
                WebRootPath = contentRoot,
            });
            var manifest = Path.Combine(AppContext.BaseDirectory, appName + ".staticwebassets.runtime.json");
            if (File.Exists(manifest)) builder.WebHost.UseSetting(WebHostDefaults.StaticWebAssetsKey, manifest);
            builder.WebHost.UseStaticWebAssets();
            builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("ETWMONITOR_WEBVIEW_URL") ?? "http://127.0.0.1:5080");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            SocketWebViewManager? manager = null;
            app.UseWebSockets();
            app.Map("/_webview", context => manager!.AcceptAsync(context));
            app.Map("/{**path}", context => manager!.ServeAsync(context));
            // Ctrl+C or SIGTERM stops the server and, like closing the window, ends the program.
            app.Lifetime.ApplicationStopping.Register(() => Microsoft.UI.Xaml.Application.Current.Exit());
            app.StartAsync().GetAwaiter().GetResult();

            var address = new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");
            manager = new SocketWebViewManager(services, address, app.Environment.WebRootFileProvider,
                RootComponents.JSComponents, Path.GetRelativePath(contentRoot, hostPage));
            foreach (var root in RootComponents)
            {
                _ = manager.Dispatcher.InvokeAsync(() => manager.AddRootComponentAsync(root.ComponentType!, root.Selector!,
                    ParameterView.FromDictionary(root.Parameters ?? new Dictionary<string, object?>())));
            }
            Console.WriteLine($"ET Ducky Desktop is running: open {address} in a browser.");
        }
    }

    public class RootComponent
    {
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }

        public IDictionary<string, object?>? Parameters { get; set; }
    }

    public class RootComponentsCollection : ObservableCollection<RootComponent>
    {
        public JSComponentConfigurationStore JSComponents { get; } = new();
    }

    /// <summary>A WebViewManager whose web view is a browser tab joined by a WebSocket.</summary>
    internal sealed class SocketWebViewManager : WebViewManager
    {
        // Defines the IPC channel blazor.webview.js expects from its host, over the socket, and
        // starts Blazor once both the socket and the page are ready.
        private const string Bridge = """
            <script>
            (function () {
                var socket = new WebSocket(location.origin.replace(/^http/, 'ws') + '/_webview');
                var receive = null, open = false, loaded = false;
                window.external = {
                    sendMessage: function (m) { socket.send(m); },
                    receiveMessage: function (cb) { receive = cb; }
                };
                socket.onmessage = function (e) { if (receive) receive(e.data); };
                function go() { if (open && loaded) Blazor.start(); }
                socket.onopen = function () { open = true; go(); };
                document.addEventListener('DOMContentLoaded', function () { loaded = true; go(); });
            })();
            </script>
            """;

        private readonly Uri _baseUri;
        private Channel<string>? _outbox;

        public SocketWebViewManager(IServiceProvider services, Uri baseUri, IFileProvider files,
            JSComponentConfigurationStore jsComponents, string hostPage)
            : base(services, Dispatcher.CreateDefault(), baseUri, files, jsComponents, hostPage)
        {
            _baseUri = baseUri;
        }

        protected override void NavigateCore(Uri absoluteUri) { }

        protected override void SendMessage(string message) => _outbox?.Writer.TryWrite(message);

        public async Task AcceptAsync(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
            var sending = Task.Run(async () =>
            {
                await foreach (var message in outbox.Reader.ReadAllAsync())
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
                socket.Abort();
            });
            var attached = false;

            var buffer = new byte[64 * 1024];
            var text = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var message = Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
                    text.SetLength(0);
                    // A web view shows one page: the tab's first message attaches it in place of the
                    // tab before, which is closed; until then, and after, the other page's messages
                    // stay with that page.
                    var attach = !attached;
                    attached = true;
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        if (attach) Interlocked.Exchange(ref _outbox, outbox)?.Writer.TryComplete();
                        if (_outbox == outbox) MessageReceived(_baseUri, message);
                    });
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            outbox.Writer.TryComplete();
            await sending.ContinueWith(_ => { });
        }

        public async Task ServeAsync(HttpContext context)
        {
            var uri = new Uri(_baseUri, context.Request.Path + context.Request.QueryString).AbsoluteUri;
            if (!TryGetResponseContent(uri, allowFallbackOnHostPage: true, out var status, out _, out var content, out var headers))
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.StatusCode = status;
            foreach (var (name, value) in headers) context.Response.Headers[name] = value;
            await using (content)
            {
                if (headers.TryGetValue("Content-Type", out var type) && type.StartsWith("text/html"))
                {
                    var html = await new StreamReader(content).ReadToEndAsync();
                    html = html.Replace("<script src=\"_framework/blazor.webview.js\"", Bridge + "<script src=\"_framework/blazor.webview.js\"");
                    context.Response.Headers.ContentLength = null;
                    await context.Response.WriteAsync(html);
                }
                else
                {
                    await content.CopyToAsync(context.Response.Body);
                }
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Registers the Blazor WebView services, as MAUI's AddMauiBlazorWebView does.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            services.AddBlazorWebView();
            return services;
        }
    }
}
