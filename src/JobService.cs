/*
 * Saves or deletes jobs and their schedules, deleting logs too on delete, in one transaction per
 * call, then publishes a change message so listeners can react. Running a job only publishes a
 * request and touches no data.
 */
using System;

using ZENSANIA.Services;
using ZENSANIA.Messages;
using ZENSANIA.Explorer.BLL.Contracts;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Data;
using ZENSANIA.Data.Access;
using ZENSANIA.Data.Linq;
using System.Linq.Expressions;
using Startup;

namespace ZENSANIA.Explorer.BLL
{
    /// <summary>
    /// 作业服务
    /// </summary>
    [ServiceBind(typeof(IJobService))]
    public class JobService : IJobService
    {
        /// <summary>
        /// 删除作业
        /// </summary>
        public void DeleteJob(Guid jobID)
        {
            // Job IDs are compared as upper-case strings, so the Guid is converted the same way
            // before the delete filters use it.
            string id = jobID.ToString().ToUpper();
            using (var dataContext = new DbEntities())
            {
                using (DbTransaction transaction = dataContext.CreateTransaction())
                {
                    dataContext.Jobs.Delete(j => j.JobID == id);
                    dataContext.JobSchedules.Delete(s => s.JobID == id);
                    dataContext.JobLogs.Delete(l => l.JobID == id);
                    transaction.Commit();
                }
            }

            // This is reached only after the commit returns without throwing, so listeners are
            // never told about a failed delete.
            MessageExchange.Singleton.Publish(StartupModule.JobChangedLabel, jobID);
        }

        /// <summary>
        /// 修改或添加作业
        /// </summary>
        public void UpdateJob(Job job)
        {
            using (var dataContext = new DbEntities())
            {
                using (DbTransaction transaction = dataContext.CreateTransaction())
                {
                    // Saving is delete-then-insert, so new and edited jobs take one path; the
                    // job's logs are left untouched.
                    dataContext.Jobs.Delete(j => j.JobID == job.JobID);
                    dataContext.JobSchedules.Delete(s => s.JobID == job.JobID);

                    dataContext.Jobs.Insert(job);
                    foreach (var schedule in job.Schedules)
                        dataContext.JobSchedules.Insert(schedule);

                    transaction.Commit();
                }
            }

            MessageExchange.Singleton.Publish(StartupModule.JobChangedLabel, job.JobID);
        }

        public void Run(Guid jobID)
        {
            MessageExchange.Singleton.Publish(StartupModule.RunJobLabel, jobID);
        }
    }
}
