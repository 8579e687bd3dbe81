/// <summary>
/// Holds a request's status, exception, message, details and owner in private fields, each read and
/// written through a paired getter and setter with no checks. The exception, message, details and
/// owner may be null.
/// </summary>
internal sealed class FailureNotice : IRequestContext {
    private RequestStatus status;
    private Exception? exception;
    private string? message;
    private string? details;
    private ITimestamped? owner;

    public RequestStatus GetStatus() => status;

    public void SetStatus(RequestStatus value) => status = value;

    public Exception? GetException() => exception;

    public void SetException(Exception? value) => exception = value;

    public string? GetMessage() => message;

    public void SetMessage(string? value) => message = value;

    public string? GetDetails() => details;

    public void SetDetails(string? value) => details = value;

    public ITimestamped? GetOwner() => owner;

    public void SetOwner(ITimestamped? value) => owner = value;
}
