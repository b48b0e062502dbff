/*
 * Initialize ignores its service argument and only makes sure the shared string table is loaded.
 */
namespace ZENSANIA.Explorer.BLL
{
	using System.Runtime.CompilerServices;

	public partial class BugService
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Initialize(object service)
		{
			RuntimeSupport.Initializer.LoadStrings();
		}
	}
}
