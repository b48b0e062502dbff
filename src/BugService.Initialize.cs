namespace ZENSANIA.Explorer.BLL
{
	using System.Runtime.CompilerServices;

	public partial class BugService
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void tXKsK4fgKjru7KCpkl(object c)
		{
			RuntimeSupport.Initializer.Ly9cDTXzV5xMd();
		}
	}
}
