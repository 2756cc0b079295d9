/*
 * Codes marking a value as valid, null, empty or invalid.
 */
namespace talmeTor.Chameleon
{
	public enum State
	{
		Valid = 0,
		PresentButNull = 1,
		Empty = 2,
		Invalid = 3
	}
}
