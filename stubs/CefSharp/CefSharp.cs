// Stand-in for CefSharp (CefSharp.WinForms), which is not served here: only the members the
// client calls. There is no browser engine: the control shows the address it was given. It does
// the page's part and no more: after a load it asks for the "MainCallback" object as the page
// would (ResolveObject), and when CEF_STUB_PORT is set it listens on 127.0.0.1:port for lines
// "method [json array of arguments]", calls that method of the bound object, awaits a Task
// result and answers {"method":..,"result":..}; "page [script, result]" sets what the page's own
// script answers to that call. Every reply and every script the app runs is also
// written to the file CEF_STUB_OUTPUT when set (else to the console). Scripts are not evaluated:
// EvaluateScriptAsync answers as a page without those functions would.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.Event;
using CefSharp.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Fatal, Disable = 99 }

    public class CefSettingsBase
    {
        public bool ChromeRuntime { get; set; }
        public string LogFile { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string RootCachePath { get; set; }
        public string CachePath { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public string Locale { get; set; }
        public bool PersistSessionCookies { get; set; }
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// The settings are ignored and this always returns true in this stub. CefSharp's
        /// Cef.Initialize starts CEF with them and returns false when that fails.
        /// </summary>
        public static bool Initialize(CefSettingsBase settings)
        {
            return IsInitialized = true;
        }

        /// <summary>
        /// Only the flag is cleared here; CefSharp's Shutdown also shuts CEF itself down.
        /// </summary>
        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }

    public static class CefSharpSettings
    {
        public static bool ShutdownOnExit { get; set; }
        public static bool ConcurrentTaskExecution { get; set; }
        public static bool SubprocessExitIfParentProcessClosed { get; set; }
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    public interface IFrame
    {
        bool IsMain { get; }
        string Url { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame, int httpStatusCode) { Frame = frame; HttpStatusCode = httpStatusCode; }
        public IFrame Frame { get; }
        public string Url => Frame.Url;
        public int HttpStatusCode { get; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public IFrame Frame { get; set; }
        public string ErrorText { get; set; }
        public string FailedUrl { get; set; }
    }

    public interface IRequestHandler { }
    public interface ILifeSpanHandler { }

    public interface IJavascriptObjectRepository
    {
        JavascriptBindingSettings Settings { get; }
        event EventHandler<JavascriptBindingEventArgs> ResolveObject;
        event EventHandler<JavascriptBindingCompleteEventArgs> ObjectBoundInJavascript;
        bool IsBound(string name);
        void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null);
    }

    internal class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        public readonly Dictionary<string, object> Objects = new Dictionary<string, object>();
        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();
        public event EventHandler<JavascriptBindingEventArgs> ResolveObject;
        public event EventHandler<JavascriptBindingCompleteEventArgs> ObjectBoundInJavascript;

        public bool IsBound(string name) => Objects.ContainsKey(name);

        /// <summary>
        /// isAsync and options are ignored here. CefSharp uses isAsync to choose between
        /// promise-based and synchronous method binding, and uses options for its binder.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            if (IsBound(name))
                throw new ArgumentException("Object already bound: " + name);
            Objects[name] = objectToBind;
        }

        /// <summary>What a page does with CefSharp.BindObjectAsync(name).</summary>
        public void Bind(string name)
        {
            if (!IsBound(name))
                ResolveObject?.Invoke(this, new JavascriptBindingEventArgs(this, name));
            if (IsBound(name))
                ObjectBoundInJavascript?.Invoke(this, new JavascriptBindingCompleteEventArgs(this, name));
        }
    }
}

namespace CefSharp.Event
{
    public class JavascriptBindingEventArgs : EventArgs
    {
        public JavascriptBindingEventArgs(IJavascriptObjectRepository repository, string name) { ObjectRepository = repository; ObjectName = name; }
        public IJavascriptObjectRepository ObjectRepository { get; }
        public string ObjectName { get; }
    }

    public class JavascriptBindingCompleteEventArgs : JavascriptBindingEventArgs
    {
        public JavascriptBindingCompleteEventArgs(IJavascriptObjectRepository repository, string name) : base(repository, name) { }
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler { }
    public class LifeSpanHandler : ILifeSpanHandler { }
}

namespace CefSharp.Web
{
    public class HtmlString
    {
        private readonly string _html;
        public HtmlString(string html) { _html = html; }
        public string ToDataUriString() => "data:text/html;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_html));
    }
}

namespace CefSharp.WinForms
{
    public class CefSettings : CefSettingsBase { }

    public class ChromiumWebBrowser : Control
    {
        private class MainFrame : IFrame
        {
            public bool IsMain => true;
            public string Url { get; set; }
        }

        private readonly JavascriptObjectRepository _repository = new JavascriptObjectRepository();
        private static readonly object OutputLock = new object();
        private bool _driverStarted;

        public ChromiumWebBrowser(HtmlString html) : this(html.ToDataUriString()) { }

        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
        /// <summary>
        /// The assigned handlers are stored but never consulted in this stub. CefSharp calls them
        /// for requests and popups.
        /// </summary>
        public IRequestHandler RequestHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IJavascriptObjectRepository JavascriptObjectRepository => _repository;
        /// <summary>
        /// Fixed at true in this stub. In CefSharp it is false until the main frame's V8 context
        /// exists.
        /// </summary>
        public bool CanExecuteJavascriptInMainFrame => true;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        /// <summary>
        /// Never raised in this stub; CefSharp raises it when a load fails.
        /// </summary>
        public event EventHandler<LoadErrorEventArgs> LoadError;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(Color.White);
            e.Graphics.DrawString("Browser stand-in: " + (Address.StartsWith("data:") ? "inline page" : Address), Font, Brushes.Black, 10, 10);
        }

        private void Navigate(string address)
        {
            Address = address;
            if (IsHandleCreated)
                BeginInvoke(new Action(Invalidate));
            Write(new { load = address.StartsWith("data:") ? "inline page" : address });
            // Every load reports status 200 here, whatever the address. CefSharp passes the real
            // HTTP status of the load.
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(new MainFrame { Url = address }, 200));
            _repository.Bind("MainCallback");
            StartDriver();
        }

        public Task LoadUrlAsync(string url)
        {
            return Task.Run(() => Navigate(url));
        }

        public void LoadHtml(string html)
        {
            Task.Run(() => Navigate(new HtmlString(html).ToDataUriString()));
        }

        /// <summary>The initial page is inline, so it has loaded once the control exists.</summary>
        public Task WaitForInitialLoadAsync()
        {
            return Task.CompletedTask;
        }

        public void ShowDevTools()
        {
            // Only logged here; CefSharp opens a DevTools window.
            Write(new { devtools = Address });
        }

        public void ExecuteScriptAsync(string script)
        {
            Write(new { script });
        }

        public void ExecuteScriptAsync(string methodName, params object[] args)
        {
            ExecuteScriptAsync(methodName + "(" + string.Join(", ", args.Select(a => JsonConvert.SerializeObject(a))) + ")");
        }

        private readonly Dictionary<string, object> _pageResults = new Dictionary<string, object>();

        /// <summary>
        /// What the page's script answers to a call, as the page would (the driver's line
        /// "page [script, result]"); other scripts fail as on a page without them.
        /// </summary>
        public void SetPageResult(string script, object result)
        {
            _pageResults[script] = result;
        }

        /// <summary>
        /// The timeout is ignored in this stub. CefSharp fails the evaluation when the timeout runs
        /// out.
        /// </summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null)
        {
            Write(new { script });
            return Task.FromResult(_pageResults.TryGetValue(script, out object result)
                ? new JavascriptResponse { Success = true, Result = result }
                : new JavascriptResponse { Success = false, Message = "Uncaught ReferenceError: the stand-in has no page script" });
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string methodName, params object[] args)
        {
            return EvaluateScriptAsync(methodName + "(" + string.Join(", ", args.Select(a => JsonConvert.SerializeObject(a))) + ")", (TimeSpan?)null);
        }

        public Task<JavascriptResponse> EvaluateScriptAsPromiseAsync(string script)
        {
            return EvaluateScriptAsync(script, (TimeSpan?)null);
        }

        private static void Write(object entry)
        {
            string line = JsonConvert.SerializeObject(entry);
            string output = Environment.GetEnvironmentVariable("CEF_STUB_OUTPUT");
            lock (OutputLock)
            {
                if (string.IsNullOrEmpty(output))
                    Console.WriteLine(line);
                else
                    File.AppendAllText(output, line + Environment.NewLine);
            }
        }

        private void StartDriver()
        {
            if (_driverStarted || !int.TryParse(Environment.GetEnvironmentVariable("CEF_STUB_PORT"), out int port))
                return;
            _driverStarted = true;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;
                    string reply = await Call(line.Trim());
                    await writer.WriteLineAsync(reply);
                }
            }
        }

        /// <summary>
        /// Calls a method of MainCallback as the page's script would, with the arguments of a
        /// JSON array converted to the parameter types (missing ones take their defaults).
        /// </summary>
        public async Task<string> Call(string line)
        {
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line.Substring(0, space);
            object reply;
            try
            {
                var args = space < 0 ? new JArray() : JArray.Parse(line.Substring(space + 1));
                if (name == "page")
                {
                    SetPageResult((string)args[0], args[1].ToObject<object>());
                    return JsonConvert.SerializeObject(new { page = (string)args[0] });
                }
                object target = _repository.Objects["MainCallback"];
                var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length >= args.Count)
                    ?? throw new MissingMethodException("MainCallback", name);
                var values = method.GetParameters().Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType) : (p.HasDefaultValue ? p.DefaultValue : null)).ToArray();
                object result = method.Invoke(target, values);
                if (result is Task task)
                {
                    await task;
                    result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
                }
                reply = new { method = name, result };
            }
            catch (Exception ex)
            {
                reply = new { method = name, error = (ex is TargetInvocationException ? ex.InnerException : ex).Message };
            }
            Write(reply);
            return JsonConvert.SerializeObject(reply);
        }
    }
}
