namespace BoxCar.App.ViewModels;

/// <summary>Progress sink that hands every report to the UI thread.</summary>
internal sealed class DispatcherProgress : IProgress<string>
{
    private readonly Action<string> _handler;

    public DispatcherProgress(Action<string> handler)
    {
        _handler = handler;
    }

    public void Report(string value)
    {
        // Post queues the handler rather than running it inline, so reports arrive in order but
        // after Report returns.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _handler(value));
    }
}
