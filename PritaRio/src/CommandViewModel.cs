internal sealed class CommandViewModel : ObservableModel {
    private readonly IDialogService dialogService;
    protected string text;
    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    private CommunityToolkit.Mvvm.Input.AsyncRelayCommand<System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>> runCommand;
    public CommandViewModel(IDialogService dialogService) {
        this.dialogService = dialogService ?? throw new System.ArgumentNullException(EmbeddedStrings.Lookup(-628529946));
    }

    /// <summary>
    /// Cancels the running work; the progress view shows its cancel button only when one is set.
    /// </summary>
    public System.Windows.Input.ICommand? CancelCommand { get; set; }

    public async System.Threading.Tasks.Task RunAsync(System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> callback, System.Threading.CancellationToken token) {
        System.Threading.Tasks.Task work = System.Threading.Tasks.Task.Run(() => callback(token), token);
        System.Threading.Tasks.Task dialog = dialogService.ShowAsync(this, null, null, null, null, false, null);
        work.ContinueWith(_ => dialogService.ShowDialog(), System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        await work;
        await dialog;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public string Text
    {
        get
        {
            return text;
        }
        set
        {
            if (!System.Collections.Generic.EqualityComparer<string>.Default.Equals(text, value))
            {
                OnPropertyChanging(ObservablePropertyArgsCache.PropertyChangingArgs071);
                text = value;
                OnPropertyChanged(PropertyChangedArgsCache.PropertyChangedArgs071);
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>> RunCommand => runCommand ?? (runCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand<System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>>(new System.Func<System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>, System.Threading.CancellationToken, System.Threading.Tasks.Task>(RunAsync)));
}
