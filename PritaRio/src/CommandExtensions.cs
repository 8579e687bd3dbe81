/*
 * Lets callers await any ICommand in the same way, whatever kind of command it is.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

internal static class CommandExtensions
{
	public static Task ExecuteCommandAsync(this ICommand command, object? parameter)
	{
		if (command is IAsyncRelayCommand async)
			return async.ExecuteAsync(parameter);

		// A synchronous command has finished by this point, so an already completed task is
		// accurate.
		command.Execute(parameter);
		return Task.CompletedTask;
	}
}
