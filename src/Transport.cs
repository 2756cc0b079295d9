/*
 * Sends message text out through a single string-taking method.
 */
namespace talmeTor.Chameleon
{
	public interface Transport
	{
		void SendMessage(string messageData);
	}
}
