using System;
using Avalonia.Input;

internal sealed class LicensedProduct : IMessageBus
{
    private EventHandler<StateEventArgs>? validationChanged;
    private short majorVersion;
    private short minorVersion;
    private string productName;
    private string productCode;
    private string ownerName;
    private string ownerEmail;
    private string licenseKey;
    private string displayName;

    public event EventHandler<StateEventArgs> ValidationChanged
    {
        add => validationChanged += value;
        remove => validationChanged -= value;
    }

    public LicensedProduct(
        short majorVersion,
        short minorVersion,
        string filePath,
        string ownerEmail,
        string productCode,
        string ownerName,
        string productName,
        ITextResolver? textResolver = null)
    {
        InitializeProduct(
            majorVersion,
            minorVersion,
            productCode,
            ownerName,
            filePath,
            ownerEmail,
            productName,
            textResolver);
    }

    public short GetMajorVersion()
    {
        return majorVersion;
    }
    public void SetMajorVersion(short value)
    {
        majorVersion = value;
    }

    public short GetMinorVersion()
    {
        return minorVersion;
    }
    public void SetMinorVersion(short value)
    {
        minorVersion = value;
    }

    public string GetProductName()
    {
        return productName;
    }
    public void SetProductName(string value)
    {
        productName = value;
    }

    public string GetProductCode()
    {
        return productCode;
    }
    public void SetProductCode(string value)
    {
        productCode = value;
    }

    public string GetOwnerName()
    {
        return ownerName;
    }
    public void SetOwnerName(string value)
    {
        ownerName = value;
    }

    public string GetOwnerEmail()
    {
        return ownerEmail;
    }
    public void SetOwnerEmail(string value)
    {
        ownerEmail = value;
    }

    public string GetLicenseKey()
    {
        return licenseKey;
    }
    public void SetLicenseKey(string value)
    {
        licenseKey = value;
    }

    public string GetDisplayName()
    {
        return displayName;
    }

    private void SetDisplayName(string value)
    {
        displayName = value;
    }

    private void InitializeProduct(
        short majorVersion,
        short minorVersion,
        string productCode,
        string ownerName,
        string filePath,
        string ownerEmail,
        string productName,
        ITextResolver? textResolver)
    {
        SetMajorVersion(majorVersion);
        SetMinorVersion(minorVersion);
        SetProductName(productName);
        SetProductCode(productCode);
        SetOwnerName(ownerName);
        SetOwnerEmail(ownerEmail);
    }
}

internal sealed class DragContext<T0, T1> where T0 : class where T1 : class
{
    private DropPosition owner;
    private DragEventArgs dragArgs;
    
    private bool flag;
    private T0? first;
    private object? extra;
    private T1? second;

    public DragContext(DragEventArgs e)
    {
        DragArgs = e;
    }

    public DragContext(DragEventArgs e, T0 id, T1 mode, DropPosition level, bool isPressed)
    {
        DragArgs = e;
        SetFirst(id);
        SetFlag(isPressed);
        SetOwner(level);
        SetSecond(mode);
    }

    public DropPosition GetOwner()
    {
        return owner;
    }
    public void SetOwner(DropPosition value)
    {
        owner = value;
    }

    public DragEventArgs DragArgs
    {
        get => dragArgs;
        set => dragArgs = value;
    }

    public bool GetFlag()
    {
        return flag;
    }
    public void SetFlag(bool value)
    {
        flag = value;
    }


    public T0 GetFirst()
    {
        return first;
    }
    public void SetFirst(T0 value)
    {
        first = value;
    }
    
    public object GetExtra()
    {
        return extra;
    }
    public void SetExtra(object value)
    {
        extra = value;
    }

    public T1 GetSecond()
    {
        return second;
    }
    public void SetSecond(T1 value)
    {
        second = value;
    }
}
