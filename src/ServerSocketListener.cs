/*
 * Server callbacks for accepting, listening, closing a port, and client connects and disconnects.
 */
namespace talmeTor.Chameleon
{
	using System.Net.Sockets;

	public interface ServerSocketListener
	{
		void OnAccept();
		void OnListen(int portNumber);
		void OnCloseServer(int portNumber);
		void OnClientConnect(Socket clientSocket);
		void OnClientDisconnect(Socket clientSocket);
	}
}
