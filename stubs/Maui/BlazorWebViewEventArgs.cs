// Stand-in for the BlazorWebView's initializing/initialized event arguments (Microsoft.AspNetCore.Components.WebView.Maui
// is not served for this machine).
namespace Microsoft.AspNetCore.Components.WebView;

public class BlazorWebViewInitializingEventArgs : EventArgs { }

public class BlazorWebViewInitializedEventArgs : EventArgs { }
