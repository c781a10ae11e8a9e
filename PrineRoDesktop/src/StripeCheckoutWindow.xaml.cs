/*
 * Shows a Stripe Checkout page inside a modal WebView2 window and reports how the user left it.
 * The constructor rejects any address that is not HTTPS on a Stripe host. Once loaded, the window
 * creates a browser environment, turns off developer tools, context menus and the status bar,
 * hooks navigation, and then opens the checkout page. Redirects to the local service's loopback
 * port are intercepted to set Outcome and ReturnedSessionId and close the window. The buttons set
 * Outcome directly.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace PrineRo.Desktop;

/// <summary>
/// Hosts Stripe's public HTTPS Checkout in PrineRo's native Microsoft Edge
/// WebView2 control instead of forcing the payment page into the default browser.
/// Payment details remain on Stripe's website; PrineRo observes only loopback
/// success/cancel redirects.
/// </summary>
public partial class StripeCheckoutWindow : Window
{
    private readonly Uri _checkoutUri;

    public StripeCheckoutOutcome Outcome { get; private set; } = StripeCheckoutOutcome.Closed;
    public string ReturnedSessionId { get; private set; } = "";

    public StripeCheckoutWindow(Uri checkoutUri)
    {
        if (!IsTrustedStripeUri(checkoutUri)) throw new ArgumentException("PrineRo refused to open an untrusted payment address.");
        _checkoutUri = checkoutUri;
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += (_, _) => CheckoutBrowser.Dispose();
    }

    /// <summary>
    /// This is an async void event handler, so the catch below is the only place a startup failure,
    /// such as a missing WebView2 Runtime, is reported.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Browser profile data goes to one fixed folder under the user's local application
            // data, shared by every instance of this window.
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrineRo", "StripeWebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder);
            await CheckoutBrowser.EnsureCoreWebView2Async(environment);
            CheckoutBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            CheckoutBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            CheckoutBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            CheckoutBrowser.CoreWebView2.NavigationStarting += NavigationStarting;
            CheckoutBrowser.CoreWebView2.NavigationCompleted += (_, args) =>
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                if (!args.IsSuccess) PaymentStatusText.Text = "Stripe could not load. Close this window and resume the saved checkout.";
            };
            CheckoutBrowser.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                // Keep Stripe's own link/form flow inside this verified hosted-payment window.
                args.Handled = true;
                // Popups aimed at Stripe hosts load in this same view and still pass through
                // NavigationStarting. Any other popup is dropped without a message.
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) && IsTrustedStripeUri(uri))
                    CheckoutBrowser.CoreWebView2.Navigate(uri.AbsoluteUri);
            };
            CheckoutBrowser.CoreWebView2.Navigate(_checkoutUri.AbsoluteUri);
        }
        catch (Exception ex)
        {
            PaymentStatusText.Text = "The secure payment window could not start.";
            MessageBox.Show(
                "PrineRo could not open its secure Stripe window. Make sure Microsoft Edge WebView2 Runtime is installed, then try Resume secure checkout.\n\n" + ex.Message,
                "Secure payment window", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Order matters here. The loopback return check runs before the Stripe host check, because a
    /// return address is plain HTTP on the local machine and would otherwise be blocked with a
    /// warning. Addresses that cannot be parsed are cancelled silently.
    /// </summary>
    private void NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri))
        {
            args.Cancel = true;
            return;
        }
        if (IsPrineRoReturn(uri, out var billing))
        {
            args.Cancel = true;
            ReturnedSessionId = QueryValue(uri, "session_id");
            Outcome = billing == "success" ? StripeCheckoutOutcome.Success : StripeCheckoutOutcome.Cancel;
            // Setting DialogResult requires a window opened with ShowDialog, so this path assumes
            // the window is modal.
            DialogResult = true;
            Close();
            return;
        }
        if (!IsTrustedStripeUri(uri))
        {
            args.Cancel = true;
            MessageBox.Show("PrineRo blocked Stripe Checkout from navigating this payment window to an untrusted website.", "Navigation blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Accepts only HTTPS, with a host of stripe.com or any subdomain of it, compared
    /// case-insensitively. The leading dot in the suffix check rejects hosts that merely end in the
    /// same letters. Plain HTTP fails on the scheme.
    /// </summary>
    private static bool IsTrustedStripeUri(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps && (uri.Host.Equals("stripe.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".stripe.com", StringComparison.OrdinalIgnoreCase));

    private static bool IsPrineRoReturn(Uri uri, out string billing)
    {
        billing = QueryValue(uri, "billing");
        // A return is only a plain-HTTP loopback address on the service's port whose billing value
        // is exactly "success" or "cancel". Any other billing value falls through to the Stripe
        // host check and is blocked.
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback && uri.Port == MainWindow.ServiceOrigin.Port && (billing is "success" or "cancel");
    }

    /// <summary>
    /// Returns the first query value whose name matches case-insensitively. The value is unescaped,
    /// with '+' read as a space. A matching name with no '=' gives "", and so does an absent name.
    /// For "?billing=cancel&amp;session_id=a%20b", asking for session_id gives "a b".
    /// </summary>
    private static string QueryValue(Uri uri, string name)
    {
        var query = uri.Query.TrimStart('?');
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (Uri.UnescapeDataString(parts[0]).Equals(name, StringComparison.OrdinalIgnoreCase))
                return parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "";
        }
        return "";
    }

    /// <summary>
    /// Leaves DialogResult unset, so a modal caller gets false from ShowDialog, with Outcome set to
    /// Closed.
    /// </summary>
    private void CloseForNowButton_Click(object sender, RoutedEventArgs e)
    {
        Outcome = StripeCheckoutOutcome.Closed;
        Close();
    }

    private void CheckStatusButton_Click(object sender, RoutedEventArgs e)
    {
        Outcome = StripeCheckoutOutcome.CheckStatus;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Goes ahead only when the user answers Yes, then reports Cancel, the same outcome as a Stripe
    /// cancel redirect.
    /// </summary>
    private void CancelTransactionButton_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Cancel this saved Stripe checkout and return to plan selection?\n\nAn unpaid checkout will be closed without creating a charge. A payment already completed by Stripe will still be verified and activated.", "Cancel transaction", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        Outcome = StripeCheckoutOutcome.Cancel;
        DialogResult = true;
        Close();
    }
}

/// <summary>
/// Closed is the default Outcome, so it is also reported when the window is closed by any route
/// that sets nothing else.
/// </summary>
public enum StripeCheckoutOutcome
{
    Closed,
    CheckStatus,
    Success,
    Cancel
}
