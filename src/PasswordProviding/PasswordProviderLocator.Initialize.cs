/*
 * Initialize ignores its locator argument and only makes sure the shared string table is loaded.
 */
namespace PasswordProviding
{
	using System.Runtime.CompilerServices;

	internal partial class PasswordProviderLocator
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Initialize(object locator)
		{
			RuntimeSupport.Initializer.LoadStrings();
		}
	}
}
