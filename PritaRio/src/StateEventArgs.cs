/*
 * Event arguments carrying one LicenseInfo, set in the constructor and replaceable later through
 * SetState.
 */
using System;

internal sealed class StateEventArgs : EventArgs
{
	private LicenseInfo _state;

	public StateEventArgs(LicenseInfo state)
	{
		SetState(state);
	}

	public LicenseInfo GetState()
	{
		return _state;
	}

	public void SetState(LicenseInfo state)
	{
		_state = state;
	}
}
