using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace PrineRo.Desktop;

// The settings page's backup jobs and the license page's checkout. Both only ask the service: a
// backup is made, exported, imported and restored by the service, and a license changes only when
// the service's answer says so, because the desktop grants nothing itself.
public partial class MainWindow
{
    const string BackupFilter = "PrineRo backups (*.prinero-backup)|*.prinero-backup|All files (*.*)|*.*";
    // The hosted Stripe page of the checkout the service holds open, kept with the _checkout* ids
    // so that Resume can open the same page again after the window was closed for now.
    string _checkoutUrl = "";

    // Every backup job runs through here. _backupBusy holds the dashboard poll and the scheduler
    // switch back while the service copies files, and the buttons stay disabled so a second job
    // cannot start on top of the first. The list is read again afterwards, after a failure too,
    // because a restore makes its safety backup before it can fail.
    async Task RunBackupAsync(string action, Func<Task<string>> job)
    {
        _backupBusy = true;
        BackupButtons.IsEnabled = false;
        try { BackupStatusText.Text = await job(); }
        catch (Exception error) { BackupStatusText.Text = action + " failed"; ShowError(action, error); }
        finally { _backupBusy = false; BackupButtons.IsEnabled = true; }
        await RefreshSettingsOperationsAsync();
    }

    private async void CreateBackup_Click(object sender, RoutedEventArgs e) =>
        await RunBackupAsync("Create backup", async () =>
        {
            BackupStatusText.Text = "Making a backup…";
            using var answer = await _api.BackupActionAsync("api/backups/create", new { });
            return "Backup made.";
        });

    private async void SaveBackupAs_Click(object sender, RoutedEventArgs e)
    {
        if (BackupsGrid.SelectedItem is not BackupEntry backup) { MessageBox.Show(this, "Choose a backup first.", "PrineRo"); return; }
        var dialog = new SaveFileDialog { Title = "Save backup as", FileName = "PrineRo backup", DefaultExt = ".prinero-backup", Filter = BackupFilter };
        if (dialog.ShowDialog(this) != true) return;
        await RunBackupAsync("Save backup", async () =>
        {
            // Progress<T> reports on the window's thread, so the running count can go straight
            // into the text; a large backup with audio can take minutes.
            await _api.SaveBackupAsync(backup.Id, dialog.FileName,
                new Progress<long>(bytes => BackupStatusText.Text = $"Saving backup… {bytes / 1024} KB"));
            return "Backup saved to " + dialog.FileName;
        });
    }

    private async void ImportBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Import backup", Filter = BackupFilter };
        if (dialog.ShowDialog(this) != true) return;
        await RunBackupAsync("Import backup", async () =>
        {
            BackupStatusText.Text = "Importing backup…";
            using var imported = await _api.ImportBackupAsync(dialog.FileName);
            // The service keeps the imported backup; nothing is restored until staff review its
            // summary and type RESTORE, and the window's Mode says how much is restored.
            var review = new BackupRestoreWindow(imported.RootElement) { Owner = this };
            if (review.ShowDialog() != true) return "Backup imported; nothing was restored.";
            BackupStatusText.Text = "Restoring backup…";
            using var restored = await _api.BackupActionAsync("api/backups/restore", new { id = Text(imported.RootElement, "id"), mode = review.Mode });
            await LoadSchoolDataAsync();
            return "Backup restored. Bells are paused until you review and resume them.";
        });
    }

    // Fills (or with empty values clears) the saved checkout, and shows Resume only while there is
    // a page to go back to.
    void SaveCheckout(string url, string sessionId, string attemptId, string planCode, string interval)
    {
        (_checkoutUrl, _checkoutSessionId, _checkoutAttemptId, _checkoutPlanCode, _checkoutBillingInterval) = (url, sessionId, attemptId, planCode, interval);
        ResumeCheckoutButton.Content = $"Resume secure checkout ({_checkoutPlanCode}, {_checkoutBillingInterval})";
        ResumeCheckoutButton.Visibility = _checkoutUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // A license answer carrying the checkout the service still holds open (one closed for now,
    // perhaps in an earlier run) saves it for Resume. Only after a verify is a missing checkout
    // taken to mean that it is finished, so a refresh never drops a checkout closed for now.
    void ApplySavedCheckout(JsonElement license, bool clearWhenNone = false)
    {
        if (license.TryGetProperty("checkout", out var checkout) && checkout.ValueKind == JsonValueKind.Object)
            SaveCheckout(Text(checkout, "url"), Text(checkout, "sessionId"), Text(checkout, "attemptId"), Text(checkout, "planCode"), Text(checkout, "interval"));
        else if (clearWhenNone) SaveCheckout("", "", "", "", "");
    }

    private async void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        if (LicensePlansGrid.SelectedItem is not LicensePlanChoice plan) { MessageBox.Show(this, "Choose a plan first (Show plans).", "PrineRo"); return; }
        try
        {
            // The service starts the checkout with Stripe and answers with the hosted page and
            // the ids it will later verify or cancel.
            using var doc = await _api.PostAsync("api/license/checkout", new { planCode = plan.Code, interval = plan.Interval });
            var answer = doc.RootElement;
            SaveCheckout(Text(answer, "url"), Text(answer, "sessionId"), Text(answer, "attemptId"), plan.Code, plan.Interval);
        }
        catch (Exception error) { LicenseActionStatusText.Text = "Checkout not started"; ShowError("Subscribe", error); return; }
        await OpenCheckoutAsync();
    }

    private async void ResumeCheckout_Click(object sender, RoutedEventArgs e) => await OpenCheckoutAsync();

    async Task OpenCheckoutAsync()
    {
        StripeCheckoutWindow window;
        // The window refuses any address that is not Stripe's own HTTPS page.
        try { window = new StripeCheckoutWindow(new Uri(_checkoutUrl)) { Owner = this }; }
        catch (Exception error) { ShowError("Secure checkout", error); return; }
        window.ShowDialog();
        try
        {
            switch (window.Outcome)
            {
                case StripeCheckoutOutcome.Success or StripeCheckoutOutcome.CheckStatus:
                    // A finished payment names its session in the return address; a status check
                    // asks about the saved one. Either way only the service's answer counts.
                    var sessionId = window.ReturnedSessionId.Length > 0 ? window.ReturnedSessionId : _checkoutSessionId;
                    using (var doc = await _api.PostAsync("api/license/checkout/verify", new { sessionId, attemptId = _checkoutAttemptId }))
                        ApplySavedCheckout(doc.RootElement, true);
                    break;
                case StripeCheckoutOutcome.Cancel:
                    // The saved checkout is dropped only once the service has cancelled it, so a
                    // failed cancel can still be resumed.
                    using (await _api.PostAsync("api/license/checkout/cancel", new { attemptId = _checkoutAttemptId }))
                        SaveCheckout("", "", "", "", "");
                    break;
            }
        }
        catch (Exception error) { ShowError("Secure checkout", error); }
        await RefreshLicenseAsync();
    }
}
