/*
 * Base type that every RequestBase result type must derive from.
 */
namespace Belsavan.HttpLibrary
{
	public abstract class ResultBase
	{
		protected ResultBase()
		{
		}
	}
}
