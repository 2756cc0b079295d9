/*
 * Builds message text from an engine; also returns a description.
 */
namespace talmeTor.Chameleon
{
	public interface GenerateMessage
	{
		string Description();
        string GenerateMessage(Engine aEngine);
	}
}
