using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

internal sealed class TextResourceViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private string textResKey = EmbeddedStrings.Lookup(-628536304);


    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public string TextResKey
    {
        get => textResKey;
        set
        {
            if (!System.Collections.Generic.EqualityComparer<string>.Default.Equals(textResKey, value))
            {
                OnPropertyChanging(ObservablePropertyArgsCache.PropertyChangingArgs105);
                textResKey = value;
                OnPropertyChanged(PropertyChangedArgsCache.PropertyChangedArgs105);
            }
        }
    }
}
