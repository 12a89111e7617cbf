/*
 * Declares StateLinkBinding and a handler that receives annotations before events and on state
 * entry.
 */
namespace Quaneren.UI.State
{
	public enum StateLinkBinding
	{
		PreEvent,
		Enter,
		Exit
	}

	public interface IStateAnnotationHandler
	{
		bool PreEventAnnotation(string s, string annotation);

		void EnterStateAnnotation(string s, string annotation);
	}
}
