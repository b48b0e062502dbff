/*
 * Exercises the settings, script, input dictionary, log, bug and job services against stored rows.
 * A shared category with two settings and one script is stored once, during static initialisation,
 * and read by several tests, which therefore must not change it. Job tests count the job, schedule
 * and log rows for an id with JobRows. Published catches the messages a job call sends through
 * MessageExchange, subscribing only while that call runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Startup;
using ZENSANIA.Data.Linq;
using ZENSANIA.Explorer.BLL.Contracts;
using ZENSANIA.Explorer.BLL.Contracts.Services;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Messages;
using Xunit;
using static ZENSANIA.Explorer.BLL.Tests.Fixture;

namespace ZENSANIA.Explorer.BLL.Tests
{
    /// <summary>
    /// App settings, input dictionary, log, bug, scripts and jobs.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// These properties are expression-bodied, so each use calls Service&lt;T&gt;() again.
        /// </summary>
        private static IAppSettingService Settings => Service<IAppSettingService>();
        private static IScriptService Scripts => Service<IScriptService>();
        private static IJobService Jobs => Service<IJobService>();
        private static IInputDictService Inputs => Service<IInputDictService>();
        /// <summary>
        /// Store runs during static initialisation, so every test in the class reads the same
        /// category, settings and script.
        /// </summary>
        private static readonly string Category = Store();
        private static readonly DateTime Changed = new DateTime(2020, 1, 2);

        private static string Store()
        {
            string category = Id();
            new AppSetting { Category = category, Key = "k", Value = "v" }.Insert();
            new AppSetting { Category = category, Key = "b", Value = "2" }.Insert();
            new ZENSANIA.Explorer.Entities.Script { Category = category, Key = "k", Value = "print(1)" }.Insert();
            return category;
        }

        private static Guid Input()
        {
            Guid id = Guid.NewGuid();
            // The id is stored as the upper-case Guid string with a fixed change time, which the
            // since-time test compares against.
            new InputDict { InputID = id.ToString().ToUpper(), Define = "<d/>", LMTime = Changed }.Insert();
            return id;
        }

        /// <summary>
        /// Collects each message published while the action runs, as its label and upper-cased
        /// message, joined with semicolons. Upper-casing lets a Guid argument match the upper-case
        /// ids in the asserts.
        /// </summary>
        private static string Published(Action action)
        {
            List<string> messages = new List<string>();
            Action<string, object> handler = (label, message) => messages.Add(label + " " + message.ToString().ToUpper());
            MessageExchange.Singleton.Published += handler;
            action();
            // Unsubscribing keeps later publications from landing in this list.
            MessageExchange.Singleton.Published -= handler;
            return string.Join(";", messages);
        }

        /// <summary>
        /// Builds a job with the given number of schedules, each carrying the same job id.
        /// </summary>
        private static Job NewJob(string id, int schedules) => new Job { JobID = id, Schedules = Enumerable.Range(0, schedules).Select(i => new JobSchedule { JobID = id }).ToList() };

        private static int[] JobRows(string id)
        {
            // Counts jobs, schedules and logs for the id, in that order. For example, { 1, 2, 0 }
            // means one job with two schedules and no logs.
            using (DbEntities db = new DbEntities())
                return new[] { db.Jobs.Count(j => j.JobID == id), db.JobSchedules.Count(s => s.JobID == id), db.JobLogs.Count(l => l.JobID == id) };
        }

        [Fact]
        public void GetReturnsTheStoredSetting()
        {
            Assert.Equal("v", Settings.Get(Category, "k"));
        }

        [Fact]
        public void GetAppSettingReturnsTheStoredSetting()
        {
            Assert.Equal("v", Settings.GetAppSetting(Category, "k"));
        }

        [Fact]
        public void CacheGetReturnsTheStoredSetting()
        {
            Assert.Equal("v", Settings.CacheGet(Category, "k"));
        }

        [Fact]
        public void UnknownSettingAndScriptKeysGiveEmpty()
        {
            // Each of the four lookups, cached or not, gives an empty string for a missing key.
            // The joined result is therefore empty only if all four are.
            Assert.Equal("", Settings.GetAppSetting(Category, "x") + Settings.CacheGet(Category, "x") + Scripts.Get(Category, "x") + Scripts.CacheGet(Category, "x"));
        }

        [Fact]
        public void GetAppSettingListReturnsTheCategory()
        {
            // The list is sorted before comparing, because its order is not part of the check.
            Assert.Equal(new[] { "b=2", "k=v" }, Settings.GetAppSettingList(Category).Select(s => s.Key + "=" + s.Value).OrderBy(s => s));
        }

        [Fact]
        public void StatisticsBaseUrlGivesTheLicenceNameUnknownWithoutALicence()
        {
            const string url = "StatisticsUrl", key = "StatisticsBaseUrl";
            new AppSetting { Category = url, Key = key, Value = "x" }.Insert();
            new AppSetting { Category = url, Key = Category, Value = "v" }.Insert();
            // Under the StatisticsUrl category, the StatisticsBaseUrl key reads "Unknown" from
            // each getter instead of its stored "x" when there is no licence. Other keys in that
            // category keep their stored values.
            Assert.Equal("Unknown", Settings.GetAppSetting(url, key));
            Assert.Equal("Unknown", Settings.CacheGet(url, key));
            List<AppSetting> list = Settings.GetAppSettingList(url);
            Assert.Equal("Unknown", list.First(s => s.Key == key).Value);
            Assert.Equal("v", list.Single(s => s.Key == Category).Value);
        }

        [Fact]
        public void GetInputMetadataReturnsTheDefineById()
        {
            Guid id = Input();
            Assert.Equal("<d/>", Inputs.GetInputMetadata(id));
            // An id with no stored row gives an empty string, not null.
            Assert.Equal("", Inputs.GetInputMetadata(Guid.NewGuid()));
        }

        [Fact]
        public void GetInputMetadataSinceATimeNeedsALaterChange()
        {
            Guid id = Input();
            Assert.Equal("<d/>", Inputs.GetInputMetadata(id, Changed.AddSeconds(-1)));
            // The metadata comes back only when its change time is strictly later than the given
            // time; an equal time gives empty.
            Assert.Equal("", Inputs.GetInputMetadata(id, Changed));
        }

        [Fact]
        public void LogStoresTheEvent()
        {
            string login = Id();
            Service<ILogService>().Log(login, "signed in", "pc1", "10.0.0.1");
            Log log = new DataEntityQuery<Log>().Single(l => l.LoginID == login);
            Assert.Equal("signed in pc1 10.0.0.1", log.Event + " " + log.HostName + " " + log.IpAddress);
        }

        [Fact]
        public void SubmitStoresTheBugAsNew()
        {
            string subject = Id();
            Service<IBugService>().Submit(subject, new byte[] { 1, 2, 3 }, "mono");
            Bug bug = new DataEntityQuery<Bug>().Single(b => b.Subject == subject);
            // In the expected string, the empty field between the bars is the author, which Submit
            // leaves unset. The bug state starts at 0 and the content keeps the three bytes.
            Assert.Equal("mono||0|1,2,3", bug.Environment + "|" + bug.Author + "|" + bug.BugState + "|" + string.Join(",", bug.Content));
        }

        [Fact]
        public void GetReturnsTheStoredScript()
        {
            Assert.Equal("print(1)", Scripts.Get(Category, "k"));
        }

        [Fact]
        public void CacheGetReturnsTheStoredScript()
        {
            Assert.Equal("print(1)", Scripts.CacheGet(Category, "k"));
        }

        [Fact]
        public void RunLuaScriptReturnsThePrintedLinesWithNilAsNull()
        {
            string nl = System.Environment.NewLine;
            // Each print adds one line ending in the platform newline, and nil prints as null.
            Assert.Equal("3" + nl + "a" + nl + "null" + nl, Scripts.RunLuaScript("print(1+2) print('a') print(nil)"));
        }

        [Fact]
        public void RunCSharpReturnsTheValue()
        {
            // The text is evaluated as a C# expression and its value returned as a string: 1+2*3
            // gives "7".
            Assert.Equal("7", Scripts.RunCSharp("1+2*3"));
        }

        [Fact]
        public void RunCSharpPrefixesCompileAndRunTimeErrors()
        {
            // Errors are returned as text, not thrown. Compile errors carry a prefix and the
            // compiler message with its error CS code; run-time errors carry a prefix and the
            // exception message.
            Assert.Matches("^编译错误：.*error CS", Scripts.RunCSharp("1 +"));
            Assert.Equal("运行错误：boom", Scripts.RunCSharp("throw new InvalidOperationException(\"boom\");"));
        }

        [Fact]
        public void UpdateJobReplacesTheJobAndItsSchedulesAndPublishesIt()
        {
            string id = Id();
            Jobs.UpdateJob(NewJob(id, 2));
            // Updating an existing job with one schedule replaces its two schedules. It also
            // publishes the job id under the job-changed label.
            Assert.Equal(StartupModule.JobChangedLabel + " " + id, Published(() => Jobs.UpdateJob(NewJob(id, 1))));
            Assert.Equal(new[] { 1, 1, 0 }, JobRows(id));
        }

        [Fact]
        public void UpdateJobWithoutSchedulesRollsBack()
        {
            string id = Id();
            Jobs.UpdateJob(NewJob(id, 2));
            // A job with no schedule list throws. The unchanged counts show the failed update left
            // the old job and both schedules in place.
            Assert.Throws<NullReferenceException>(() => Jobs.UpdateJob(new Job { JobID = id }));
            Assert.Equal(new[] { 1, 2, 0 }, JobRows(id));
        }

        [Fact]
        public void DeleteJobRemovesTheJobSchedulesAndLogsAndPublishesIt()
        {
            string id = Id();
            Jobs.UpdateJob(NewJob(id, 2));
            new JobLog { JobID = id }.Insert();
            // DeleteJob takes the id as a Guid. The published id matches because Published
            // upper-cases it.
            Assert.Equal(StartupModule.JobChangedLabel + " " + id, Published(() => Jobs.DeleteJob(new Guid(id))));
            Assert.Equal(new[] { 0, 0, 0 }, JobRows(id));
        }

        [Fact]
        public void RunPublishesTheJobOnTheRunLabel()
        {
            Guid id = Guid.NewGuid();
            // Run is checked only through what it publishes: the upper-case id under the run
            // label.
            Assert.Equal(StartupModule.RunJobLabel + " " + id.ToString().ToUpper(), Published(() => Jobs.Run(id)));
        }
    }
}
