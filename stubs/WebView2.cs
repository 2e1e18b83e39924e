// Stand-in for the Microsoft Edge WebView2 control (NuGet Microsoft.Web.WebView2).
// The Edge runtime does not exist under Mono on Linux, and the real control throws on every paint
// there. This stand-in has only the members the program uses: setting Source starts the
// initialization, which completes with IsSuccess == false while CoreWebView2 stays null, so the
// program shows its own WebBrowser fallback page.
using System;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2
    {
        public void Navigate(string uri) { }
        public void NavigateToString(string htmlContent) { }
    }

    public sealed class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public CoreWebView2InitializationCompletedEventArgs(Exception exception) { InitializationException = exception; }
        public bool IsSuccess { get { return InitializationException == null; } }
        public Exception InitializationException { get; private set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public sealed class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        private bool initializationStarted;
        private Uri source;

        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get { return null; } }
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Uri Source
        {
            get { return source; }
            set { source = value; StartInitialization(); }
        }

        private void StartInitialization()
        {
            if (initializationStarted) return;
            initializationStarted = true;
            var args = new CoreWebView2InitializationCompletedEventArgs(new PlatformNotSupportedException("Die Edge-WebView2-Laufzeit ist auf diesem System nicht vorhanden."));
            // The real control reports its outcome asynchronously, after the caller's code has run.
            if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { Raise(args); });
            else Raise(args);
        }

        private void Raise(CoreWebView2InitializationCompletedEventArgs args)
        {
            var handler = CoreWebView2InitializationCompleted;
            if (handler != null) handler(this, args);
        }
    }
}
