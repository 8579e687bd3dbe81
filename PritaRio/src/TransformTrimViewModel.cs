using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

internal sealed class TransformTrimViewModel : ObservableModel, ITransformHost
{
    public Transform BackingTransformValue = null!;

    public bool TrimBottomValue;

    public bool TrimLeftValue;

    public bool TrimRightValue;

    public bool TrimTopValue;

    public void ApplyTransforms()
    {
        LoadTrimFromTransform(BackingTransform as CropViewModel);
    }

    protected void LoadTrimFromTransform(CropViewModel? transform)
    {
        if (transform is not null)
        {
            TrimBottom = transform.TrimBottom;
            TrimLeft = transform.TrimLeft;
            TrimRight = transform.TrimRight;
            TrimTop = transform.TrimTop;
        }
        else
        {
            TrimBottom = true;
            TrimLeft = true;
            TrimRight = true;
            TrimTop = true;
        }
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public Transform BackingTransform
    {
        get => BackingTransformValue;
        set
        {
            if (!System.Collections.Generic.EqualityComparer<Transform>.Default.Equals(BackingTransformValue, value))
            {
                Transform oldValue = BackingTransformValue;
                OnPropertyChanging(ObservablePropertyArgsCache.PropertyChangingArgs035);
                BackingTransformValue = value;
                OnBackingTransformChanged(oldValue, value);
                OnPropertyChanged(PropertyChangedArgsCache.PropertyChangedArgs035);
            }
        }
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public bool TrimBottom
    {
        get => TrimBottomValue;
        set
        {
            if (!System.Collections.Generic.EqualityComparer<bool>.Default.Equals(TrimBottomValue, value))
            {
                bool oldValue = TrimBottomValue;
                OnPropertyChanging(ObservablePropertyArgsCache.PropertyChangingArgs192);
                TrimBottomValue = value;
                OnTrimBottomChanged(oldValue, value);
                OnPropertyChanged(PropertyChangedArgsCache.PropertyChangedArgs192);
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public bool TrimLeft
    {
        get => TrimLeftValue;
        set
        {
            if (!System.Collections.Generic.EqualityComparer<bool>.Default.Equals(TrimLeftValue, value))
            {
                bool oldValue = TrimLeftValue;
                OnPropertyChanging(ObservablePropertyArgsCache.PropertyChangingArgs193);
                TrimLeftValue = value;
                OnTrimLeftChanged(oldValue, value);
                OnPropertyChanged(PropertyChangedArgsCache.PropertyChangedArgs193);
            }
        }
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public bool TrimRight
    {
        get => TrimRightValue;
        set
        {
            if (!System.Collections.Generic.EqualityComparer<bool>.Default.Equals(TrimRightValue, value))
            {
                bool oldValue = TrimRightValue;
                OnPropertyChanging(ObservablePropertyArgsCache.PropertyChangingArgs194);
                TrimRightValue = value;
                OnTrimRightChanged(oldValue, value);
                OnPropertyChanged(PropertyChangedArgsCache.PropertyChangedArgs194);
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public bool TrimTop
    {
        get => TrimTopValue;
        set
        {
            if (!System.Collections.Generic.EqualityComparer<bool>.Default.Equals(TrimTopValue, value))
            {
                bool oldValue = TrimTopValue;
                OnPropertyChanging(ObservablePropertyArgsCache.PropertyChangingArgs195);
                TrimTopValue = value;
                OnTrimTopChanged(oldValue, value);
                OnPropertyChanged(PropertyChangedArgsCache.PropertyChangedArgs195);
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnBackingTransformChanged(Transform oldValue, Transform newValue)
    {
        LoadTrimFromTransform(newValue as CropViewModel);
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnTrimBottomChanged(bool oldValue, bool newValue)
    {
        CropViewModel? crop = BackingTransform as CropViewModel;
        if (crop is not null)
        {
            crop.TrimBottom = TrimBottom;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnTrimLeftChanged(bool oldValue, bool newValue)
    {
        CropViewModel? crop = BackingTransform as CropViewModel;
        if (crop is not null)
        {
            crop.TrimLeft = TrimLeft;
        }
    }


    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnTrimRightChanged(bool oldValue, bool newValue)
    {
        CropViewModel? crop = BackingTransform as CropViewModel;
        if (crop is not null)
        {
            crop.TrimRight = TrimRight;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
    private void OnTrimTopChanged(bool oldValue, bool newValue)
    {
        CropViewModel? crop = BackingTransform as CropViewModel;
        if (crop is not null)
        {
            crop.TrimTop = TrimTop;
        }
    }
}
