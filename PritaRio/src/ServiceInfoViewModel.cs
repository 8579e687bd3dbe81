internal sealed class ServiceInfoViewModel : ObservableModel {
    protected string serviceKey;
    protected string title;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public string ServiceKey
    {
        get
        {
            return serviceKey;
        }
        set
        {
            if (!System.Collections.Generic.EqualityComparer<string>.Default.Equals(serviceKey, value))
            {
                OnPropertyChanging(ObservablePropertyArgsCache.PropertyChangingArgs037);
                serviceKey = value;
                OnPropertyChanged(PropertyChangedArgsCache.PropertyChangedArgs037);
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    public string Title
    {
        get
        {
            return title;
        }
        set
        {
            if (!System.Collections.Generic.EqualityComparer<string>.Default.Equals(title, value))
            {
                OnPropertyChanging(ObservablePropertyArgsCache.PropertyChangingArgs009);
                title = value;
                OnPropertyChanged(PropertyChangedArgsCache.PropertyChangedArgs009);
            }
        }
    }
}
