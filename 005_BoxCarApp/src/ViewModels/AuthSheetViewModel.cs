/*
 * Backs a sheet where the user enters a host, an optional account and an API key for one git
 * provider, then checks them through GitProviderService. Each editable property raises change
 * notices for the flags that depend on it, so the view enables Connect only when the inputs are
 * complete. ConnectAsync owns a CancellationTokenSource for the length of one attempt, and Cancel
 * uses it to stop that attempt. It then reports to the owner through the onConnected or
 * onDismissed callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;

using BoxCar.Core.Git.Providers;

namespace BoxCar.App.ViewModels;

/// <summary>
/// Backs the token sheet: paste a key and connect. The sheet names the
/// permissions the key needs.
/// </summary>
public sealed class AuthSheetViewModel : ViewModelBase
{
    private readonly GitProviderService _providers;
    private readonly Action<string> _openBrowser;
    private readonly Action<ProviderConnection> _onConnected;
    private readonly Action _onDismissed;

    /// <summary>
    /// Non-null only while a ConnectAsync attempt is running; Cancel reads it to stop that attempt.
    /// </summary>
    private CancellationTokenSource? _cts;

    private string _host;
    private string _account;
    private string _apiKey = "";
    private bool _isConnecting;
    private string _errorText = "";

    public AuthSheetViewModel(
        GitProvider provider,
        ProviderConnection? previous,
        GitProviderService providers,
        Action<string> openBrowser,
        Action<ProviderConnection> onConnected,
        Action onDismissed)
    {
        Provider = provider;
        _providers = providers;
        _openBrowser = openBrowser;
        _onConnected = onConnected;
        _onDismissed = onDismissed;

        // A previous connection prefills host and account; without one, the provider's default
        // host and an empty account are used.
        _host = previous?.Host ?? provider.DefaultHost;
        _account = previous?.Account ?? "";
    }

    public GitProvider Provider { get; }

    public string Title => "Connect " + Provider.Name;

    public IReadOnlyList<string> ScopeLabels => Provider.ScopeLabels;

    /// <summary>
    /// Says what happens with the key, in the user's words, and where it is kept.
    /// </summary>
    public string Intro
    {
        get
        {
            // The article comes from the key name's first letter, for example "access token" gives
            // "an" and "token" gives "a". An empty KeyName would throw here.
            var article = "aeiouAEIOU".Contains(Provider.KeyName[0]) ? "an" : "a";

            return $"Create {article} {Provider.KeyName} on {Provider.Name} with the permissions below "
                 + $"and paste it here. BoxCar uses it to list and clone the repositories you can see, "
                 + $"and keeps it in the {_providers.SecretStoreDescription}.";
        }
    }

    public string Host
    {
        get => _host;
        set
        {
            this.RaiseAndSetIfChanged(ref _host, value ?? "");
            // CanConnect reads Host, so the view must be told it may have changed.
            this.RaisePropertyChanged(nameof(CanConnect));
        }
    }

    public bool CanEditHost => Provider.SupportsCustomHost && !IsConnecting;

    public string HostHint => Provider.SupportsCustomHost
        ? "Change this for a self-hosted or enterprise instance."
        : Provider.Name + " is one hosted service; a self-hosted edition is not supported here.";

    public bool NeedsAccount => Provider.NeedsAccount;

    public string AccountLabel => Provider.AccountLabel ?? "";

    public string Account
    {
        get => _account;
        set
        {
            this.RaiseAndSetIfChanged(ref _account, value ?? "");
            this.RaisePropertyChanged(nameof(CanConnect));
        }
    }

    /// <summary>
    /// Capitalises only the first character, so "personal access token" becomes "Personal access
    /// token".
    /// </summary>
    public string KeyLabel => char.ToUpperInvariant(Provider.KeyName[0]) + Provider.KeyName.Substring(1);

    public string ApiKey
    {
        get => _apiKey;
        set
        {
            this.RaiseAndSetIfChanged(ref _apiKey, value ?? "");
            this.RaisePropertyChanged(nameof(CanConnect));
        }
    }

    public string CreateKeyText => "Create one on " + Provider.Name;

    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isConnecting, value);
            // CanEdit, CanEditHost and CanConnect all read IsConnecting, so each is re-raised with
            // it.
            this.RaisePropertyChanged(nameof(CanEdit));
            this.RaisePropertyChanged(nameof(CanEditHost));
            this.RaisePropertyChanged(nameof(CanConnect));
        }
    }

    public bool CanEdit => !IsConnecting;

    /// <summary>
    /// Not raised when Host changes; ConnectAsync raises it just before showing the busy state.
    /// </summary>
    public string ConnectingText => $"Checking the {Provider.KeyName} with {Host.Trim()}…";

    /// <summary>
    /// Whitespace-only host or key counts as empty. An account is required only when the provider
    /// needs one.
    /// </summary>
    public bool CanConnect => !IsConnecting
        && Host.Trim().Length > 0
        && ApiKey.Trim().Length > 0
        && (!NeedsAccount || Account.Trim().Length > 0);

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            this.RaiseAndSetIfChanged(ref _errorText, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => ErrorText.Length > 0;

    /// <summary>Opens the provider's page for making a key.</summary>
    public void OpenKeyPage() => _openBrowser(Provider.KeyPageFor(Host));

    public async Task ConnectAsync()
    {
        // Also stops a second attempt from starting while one is in progress, because CanConnect
        // is false while connecting.
        if (!CanConnect)
        {
            return;
        }

        ErrorText = "";
        this.RaisePropertyChanged(nameof(ConnectingText));
        IsConnecting = true;

        _cts = new CancellationTokenSource();
        // Only the host is trimmed; ApiKey and Account are passed as typed.
        var host = Host.Trim();

        try
        {
            var connection = await _providers.ConnectAsync(Provider, host, ApiKey, Account, _cts.Token);

            // Cleared before the callback so the sheet leaves its busy state before the owner
            // handles the connection.
            IsConnecting = false;
            _onConnected(connection);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // The person dismissed the sheet; nothing left to say.
        }
        catch (ProviderAuthException ex)
        {
            IsConnecting = false;
            // Authentication failures show the provider's message on its own, with no host prefix.
            ErrorText = ex.Message;
        }
        catch (Exception ex)
        {
            // Anything else is treated as a failure to reach the host.
            IsConnecting = false;
            ErrorText = "Couldn't reach " + host + ": " + ex.Message;
        }
        finally
        {
            _cts.Dispose();
            // Cancel can run between Dispose and this line, which is why it catches
            // ObjectDisposedException.
            _cts = null;
        }
    }

    public void Cancel()
    {
        try
        {
            // When no attempt is running, _cts is null and nothing is cancelled.
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Called on every dismissal, whether or not an attempt was cancelled.
        _onDismissed();
    }
}
