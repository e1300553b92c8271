/*
 * Drives the first-run licence screen. The person either picks a personal or commercial usage
 * mode, or switches to key entry and activates a licence. Both routes record EULA acceptance with
 * the licence service before raising Finished, which is the only signal this class gives that the
 * screen is done. A failed activation keeps the screen up with an error status.
 */
using System.Reactive;
using BoxCar.Core.Licensing;
using ReactiveUI;

namespace BoxCar.App.ViewModels;

/// <summary>
/// The EULA screen shown before the engine starts.
///
/// Nothing on either button starts the engine. It is held down by <see cref="MainWindowViewModel"/>
/// until Finished fires.
/// </summary>
public sealed class FirstRunViewModel : ViewModelBase
{
    private readonly ILicenseService _license;

    private bool _isEnteringKey;
    public bool IsEnteringKey
    {
        get => _isEnteringKey;
        private set
        {
            // The setter also raises IsChoosing, so both halves of the screen swap together;
            // IsBusy does the same for IsIdle.
            this.RaiseAndSetIfChanged(ref _isEnteringKey, value);
            this.RaisePropertyChanged(nameof(IsChoosing));
        }
    }

    public bool IsChoosing => !IsEnteringKey;

    private string _licenseKeyInput = "";
    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set => this.RaiseAndSetIfChanged(ref _licenseKeyInput, value);
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isBusy, value);
            this.RaisePropertyChanged(nameof(IsIdle));
        }
    }

    public bool IsIdle => !IsBusy;

    private string _status = "";
    public string Status
    {
        get => _status;
        private set
        {
            this.RaiseAndSetIfChanged(ref _status, value);
            this.RaisePropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => Status.Length > 0;

    private bool _statusIsError;
    public bool StatusIsError
    {
        get => _statusIsError;
        private set => this.RaiseAndSetIfChanged(ref _statusIsError, value);
    }

    public ReactiveCommand<Unit, Unit> ShowKeyEntryCommand { get; }
    public ReactiveCommand<Unit, Unit> BackCommand { get; }
    public ReactiveCommand<Unit, Unit> ActivateCommand { get; }
    public ReactiveCommand<Unit, Unit> BuyCommand { get; }

    public event EventHandler? Finished;

    public FirstRunViewModel(ILicenseService license)
    {
        _license = license;
        ShowKeyEntryCommand = ReactiveCommand.Create(() => { IsEnteringKey = true; });
        // Going back also clears the status, so an earlier activation error does not linger on the
        // choice view.
        BackCommand = ReactiveCommand.Create(() => { IsEnteringKey = false; Status = ""; });
        ActivateCommand = ReactiveCommand.CreateFromTask(ActivateAsync);
        BuyCommand = ReactiveCommand.Create(LicensingResources.OpenBuyPage);
    }

    public void ChoosePersonal() => Choose(UsageMode.Personal);
    public void ChooseCommercial() => Choose(UsageMode.Commercial);

    private void Choose(UsageMode mode)
    {
        // The EULA and the mode are recorded before Finished fires, so a listener reacting to
        // Finished sees both.
        _license.AcceptEula();
        _license.SetUsageMode(mode);
        Finished?.Invoke(this, EventArgs.Empty);
    }

    private async Task ActivateAsync()
    {
        IsBusy = true;
        // The error flag is reset before each attempt, so a previous failure's styling does not
        // carry over to the in-progress message.
        StatusIsError = false;
        Status = "Activating…";

        try
        {
            LicenseResult result = await _license.ActivateAsync(LicenseKeyInput);
            if (result.Success)
            {
                // A successful activation counts as EULA acceptance too, but no usage mode is set
                // on this route.
                _license.AcceptEula();
                Status = "License activated. Thank you!";
                Finished?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                StatusIsError = true;
                Status = LicensingResources.DescribeActivationFailure(result);
            }
        }
        finally
        {
            // Cleared in finally, so the controls come back even when activation throws.
            IsBusy = false;
        }
    }

    public void OpenEula() => LicensingResources.OpenEula();
}
