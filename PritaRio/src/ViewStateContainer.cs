/// <summary>
/// Keeps a license type and an activation state as a pair: SetStates replaces both, and GetStates
/// returns both as one tuple.
/// </summary>
internal sealed class ViewStateContainer : IStateHolder
{
	private LicenseType Type { get; set; }

	private ActivationState Activation { get; set; }

	public (LicenseType, ActivationState) GetStates()
	{
		return (Type, Activation);
	}

	public void SetStates(LicenseType type, ActivationState activation)
	{
		Type = type;
		Activation = activation;
	}
}
