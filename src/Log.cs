/*
 * Accepts log output, one line of text per call.
 */
namespace talmeTor.Chameleon
{
	public interface Log
	{
		void Println(string line);
	}
}
