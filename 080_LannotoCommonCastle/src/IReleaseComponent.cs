/*
 * Contract for an object that takes back the components it handed out.
 */
namespace Lannoto.Common.Castle
{
	public interface IReleaseComponent<in T>
	{
		void Release(T component);
	}
}
