internal sealed partial class CallbackHost
{
  /// <summary>
  /// Takes the target and every argument as one array; the result comes back as object.
  /// </summary>
  private delegate object DynamicInvoker(object target, object[] arguments);

  private delegate void FactoryRef(CallbackHost host, ValueBase value);

  private struct FlagHolder
  {
    public bool IsReady;
  }
}
