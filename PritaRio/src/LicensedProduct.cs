/*
 * Holds a licensing provider and a small drag-state holder. LicensedProduct keeps the product
 * identity and a licence file path. It reads the licence text from that file, asks the licence
 * server through IRemoteCaller to confirm it, and caches the confirmed LicenseInfo in current
 * until CloseAsync or ReloadAsync clears it. Trial replies and licence texts are written to the
 * file only when the server answers Success, while SaveItem rewrites the held text, adopts the
 * given LicenseInfo and raises Saved. DragContext<T0, T1> bundles a DragEventArgs with two typed
 * values, a DropPosition, a flag and an untyped extra value.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;

/// <summary>
/// The licensing provider. The licence text is kept in the licence file; what it grants, and any
/// new trial or licence, comes from the licence server through IRemoteCaller.
/// </summary>
internal sealed class LicensedProduct : IMessageBus, IDocumentSource, IItemLoader, IRequestHandler
{
    /// <summary>
    /// Backing delegate for Saved; only SaveItem invokes it, and only after the licence file was
    /// written without an exception.
    /// </summary>
    private EventHandler<StateEventArgs>? validationChanged;
    private readonly IRemoteCaller remoteCaller;
    private string filePath;
    private LicenseInfo? current;
    private short majorVersion;
    private short minorVersion;
    private string productName;
    private string productCode;
    private string ownerName;
    private string ownerEmail;
    private string licenseKey;
    private string displayName;

    public event EventHandler<StateEventArgs> Saved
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
        IRemoteCaller remoteCaller,
        ITextResolver? textResolver = null)
    {
        // Only remoteCaller is checked for null; the other arguments are stored as given.
        this.remoteCaller = remoteCaller ?? throw new ArgumentNullException(nameof(remoteCaller));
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

    /// <summary>
    /// The licence key is not set here; it stays null until LoadAsync reads the file or the server
    /// accepts a trial or licence text.
    /// </summary>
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
        this.filePath = filePath;
    }

    /// <summary>
    /// Only drops the cached licence, so the next LoadAsync reads the file and asks the server
    /// again.
    /// </summary>
    public Task CloseAsync(CancellationToken cancellationToken)
    {
        current = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Null when no licence file exists or the licence server does not confirm its text.
    /// </summary>
    public async Task<LicenseInfo> LoadAsync(CancellationToken cancellationToken)
    {
        // Once current holds a confirmed licence, neither the file nor the server is consulted
        // again. A rejected text leaves current null, so every later call retries both.
        if (current is null && File.Exists(filePath))
        {
            // The held licence key takes the file text even when the server then rejects it.
            SetLicenseKey(await File.ReadAllTextAsync(filePath, cancellationToken));
            var response = await CallServerAsync(nameof(LoadAsync), GetLicenseKey(), cancellationToken);
            // A status other than Success, or an owner that is not a LicenseInfo, yields null.
            current = response.GetStatus() == RequestStatus.Success ? response.GetOwner() as LicenseInfo : null;
        }

        return current;
    }

    /// <summary>
    /// Clearing the cache first makes LoadAsync pass its null check and contact the server again.
    /// </summary>
    public Task<LicenseInfo> ReloadAsync(CancellationToken cancellationToken)
    {
        current = null;
        return LoadAsync(cancellationToken);
    }

    /// <summary>
    /// Asks the licence server for a trial; a granted trial's licence text comes back as the
    /// details and is written to the licence file.
    /// </summary>
    public async Task<IRequestContext> LoadItem(object argument, CancellationToken cancellationToken)
    {
        var response = await CallServerAsync(nameof(LoadItem), argument, cancellationToken);
        if (response.GetStatus() == RequestStatus.Success)
        {
            // The details text replaces the held key and overwrites the file. On any other status
            // both stay unchanged, and the response is returned either way.
            SetLicenseKey(response.GetDetails());
            await WriteLicenseKeyAsync(cancellationToken);
        }

        return response;
    }

    /// <summary>
    /// Writes the licence text already held (from a load, trial or accepted licence), not anything
    /// taken from item.
    /// </summary>
    public async Task<bool> SaveItem(LicenseInfo item, CancellationToken cancellationToken)
    {
        try
        {
            await WriteLicenseKeyAsync(cancellationToken);
        }
        catch (Exception)
        {
            // Any exception, including cancellation, yields false and leaves current unchanged
            // with no event raised.
            return false;
        }

        // Current is replaced only after the write succeeded, and subscribers are notified after
        // that, so they see the new state.
        current = item;
        validationChanged?.Invoke(this, new StateEventArgs(item));
        return true;
    }

    /// <summary>
    /// Sends a licence text to the licence server; an accepted text is written to the licence file.
    /// </summary>
    public async Task<IRequestContext> HandleAsync(object request, CancellationToken cancellationToken)
    {
        var response = await CallServerAsync(nameof(HandleAsync), request, cancellationToken);
        if (response.GetStatus() == RequestStatus.Success)
        {
            // The request object itself becomes the key, so the file receives the text that was
            // sent, provided it is a string.
            SetLicenseKey(request as string);
            await WriteLicenseKeyAsync(cancellationToken);
        }

        return response;
    }

    /// <summary>
    /// Every request names the product, its version and this machine.
    /// </summary>
    private Task<IRequestContext> CallServerAsync(string name, object? content, CancellationToken cancellationToken)
    {
        // The machine name is looked up again on every server call.
        var machineName = PlatformFactory.CreatePlatformService().GetName();
        // The operation name is the calling method's name through nameof, for example "LoadItem"
        // for a trial. The payload is the tuple (product code, major, minor, machine name,
        // content).
        return remoteCaller.CallAsync(name, (GetProductCode(), GetMajorVersion(), GetMinorVersion(), machineName, content), cancellationToken);
    }

    private async Task WriteLicenseKeyAsync(CancellationToken cancellationToken)
    {
        // Creating the parent folder first lets the first write to a new path succeed; this does
        // nothing if the folder exists. The write replaces any earlier file content.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        await File.WriteAllTextAsync(filePath, GetLicenseKey(), cancellationToken);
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

    /// <summary>
    /// Only the drag arguments are set. first, second and extra stay null, flag stays false and
    /// owner keeps its default DropPosition.
    /// </summary>
    public DragContext(DragEventArgs e)
    {
        DragArgs = e;
    }

    /// <summary>
    /// Stores id as first, mode as second, level as owner and isPressed as flag.
    /// </summary>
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


    /// <summary>
    /// Returns null when neither the full constructor nor SetFirst supplied a value, despite the
    /// non-nullable return type.
    /// </summary>
    public T0 GetFirst()
    {
        return first;
    }
    public void SetFirst(T0 value)
    {
        first = value;
    }
    
    /// <summary>
    /// No constructor sets this, so it is null until SetExtra is called.
    /// </summary>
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
