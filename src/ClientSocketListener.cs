/*
 * Callbacks a socket owner invokes as a client socket connects, disconnects or closes.
 */
namespace talmeTor.Chameleon
{
	using System.Net.Sockets;

	public interface ClientSocketListener
	{
		void OnConnect(Socket clientSocket);
		void OnCloseClient(Socket clientSocket);
		void OnClientConnect(Socket clientSocket);
		void OnClientDisconnect(Socket clientSocket);
	}
}
