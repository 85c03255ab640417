/*
 * Dialog states numbered from 0, so default(NetworkDialogState) is Begun rather than a terminated
 * state.
 */
namespace Quatevia.Network
{
	public enum NetworkDialogState
	{
		Begun,
		Terminated,
		TerminatedNotCompleted
	}
}
