/*
 * Describes a value holding either a left L or right R.
 */
namespace Quaneren.UI.State
{
	public interface IEither<L, R>
	{
		bool IsLeft { get; }

		bool IsRight { get; }

		L Left { get; }

		R Right { get; }
	}
}
