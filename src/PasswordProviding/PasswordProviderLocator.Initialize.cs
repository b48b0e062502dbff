namespace PasswordProviding
{
	using System.Runtime.CompilerServices;

	internal partial class PasswordProviderLocator
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void QDqM350xn1fUnw7npl(object c)
		{
			RuntimeSupport.Initializer.Ly9cDTXzV5xMd();
		}
	}
}
