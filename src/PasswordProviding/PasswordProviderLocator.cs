/*
 * Supplies a shared IPasswordProvider. The private constructor tries to resolve a component from
 * the current context's container, using an id taken from the string table. If resolution throws,
 * or returns something that is not an IPasswordProvider, the constructor falls back to a
 * PasswordHasher. GetInstance returns the shared locator and creates one under a lock only if the
 * static field is still null.
 */
namespace PasswordProviding
{
	using System.Runtime.CompilerServices;
	using System.ComponentModel;

	internal partial class PasswordProviderLocator
	{

		private static PasswordProviderLocator instance;
		
		private static readonly object syncRoot;

		#region PasswordProvider
		private ZENSANIA.Explorer.IPasswordProvider passwordProvider;

		public ZENSANIA.Explorer.IPasswordProvider PasswordProvider
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.passwordProvider;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				this.passwordProvider = value;
			}
		}
		#endregion

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static PasswordProviderLocator GetInstance() {
			lock (syncRoot)
			{
				if (instance is null)
				{
					instance = new PasswordProviderLocator();
				}
			}
			return instance;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private PasswordProviderLocator()
		{
			Initialize(this);
			try
			{
				// The as-cast turns a component of the wrong type into null, which the finally
				// block then replaces.
				PasswordProvider = ResolveComponent(GetContext().Container, LookupStrings.StringTable.GetString(60)) as ZENSANIA.Explorer.IPasswordProvider;
			}
			catch
			{}
			finally
			{
				// This runs whether resolution succeeded, returned null or threw, so
				// PasswordProvider is never null once construction finishes.
				if (PasswordProvider == null)
				{
					PasswordProvider = new PasswordHashing.PasswordHasher();
				}
			}
		}

		#region Context
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ZENSANIA.Context.IContext GetContext()
		{   
			return ZENSANIA.Context.ContextHelper.GetContext();
		}
		#endregion

		static PasswordProviderLocator()
		{
			instance = new PasswordProviderLocator();
			syncRoot = new object();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ResolveComponent(ZENSANIA.Objects.IContainer container, string id)
		{
			return container.GetComponentInstance(id);
		}
	}
}
