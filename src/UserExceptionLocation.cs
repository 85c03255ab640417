/*
 * Where a user error arose; Client is 0, so an unset value reads as Client, not Unknown.
 */
namespace Quatevia.Network
{
	public enum UserExceptionLocation
	{
		Client,
		Server,
		Unknown
	}
}
