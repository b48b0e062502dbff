/*
 * Records a submitted bug as a new stored row. Submit builds a Bug, gives it a new uppercase GUID
 * string as its ID, stamps it with local time and an empty author, sets its state to 0 and inserts
 * it. The constructor passes itself to Initialize when the service is created.
 */
namespace ZENSANIA.Explorer.BLL
{
	using System;
	using System.Runtime.CompilerServices;
	using ZENSANIA.Services;
	using ZENSANIA.Data;
	using ZENSANIA.Data.Linq;
	using ZENSANIA.Data.ORM;
	using ZENSANIA.Security;
	using ZENSANIA.Explorer.Entities;

	[ServiceBind(typeof(IBugService))]
	public partial class BugService : IBugService
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SecurityMethod]
		public void Submit(string Subject, byte[] Content, string environment)
		{
			Bug bug;
			bug = new Bug();
			// A Guid's default ToString gives 36 characters as five hyphenated hex groups
			// (8-4-4-4-12), and ToUpper makes the letters A to F uppercase.
			SetBugId(bug, System.Guid.NewGuid().ToString().ToUpper());
			bug.Subject = Subject;
			bug.Content = Content;
			bug.Author = string.Empty;
			bug.SubmitTime = System.DateTime.Now;
			bug.Environment = environment;
			SetBugState(bug, 0);
			bug.Insert();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public BugService()
		{
			Initialize(this);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetBugId(Bug bug, string id)
		{
			bug.ID = id;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetBugState(Bug bug, int state)
		{
			bug.BugState = state;
		}
	}
}
