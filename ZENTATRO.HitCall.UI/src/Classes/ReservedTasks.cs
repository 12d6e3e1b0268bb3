/*
 * Keeps pending list tasks, reserved ahead of dialing, in a list together with the campaign that
 * was active before they were fetched. Callers add tasks, take the first one, remove tasks by
 * instance or by phone number, and flag a task whose id is already queued. Once no tasks remain,
 * TryGetOrigCampaign hands back the saved campaign so the caller can return to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENTATRO.HitCall.Data;
using ZENTATRO.HitCall.UI.ViewModels;

namespace ZENTATRO.HitCall.UI.Classes
{
    public class ReservedTasks
    {
        public List<ListTaskViewModel> PendingTasks;
        public Campaign OrigCampaign; //if pending tasks for other campaign are retrieved then orig campaign should be used after they finish

       
        public ReservedTasks()
        {
            PendingTasks = new List<ListTaskViewModel>();
        }

        public void ClearPendingTasks()
        {
            PendingTasks.Clear();
            OrigCampaign = null;
        }

        public bool RemoveTaskByPhoneNumber(string phone)
        {
            bool removed = false;

            // Takes the first task that has any available number exactly equal to phone (ordinal
            // and case-sensitive); other tasks with the same number stay queued.
            var pendingTask = PendingTasks.Where(task => task.AvailablePhoneNumbers != null &&
                             task.AvailablePhoneNumbers.Where(x => x.Phone.Equals(phone)).FirstOrDefault() != null)
                                                                            .FirstOrDefault();

            if (pendingTask != null)
            {
                removed = PendingTasks.Remove(pendingTask);
            }

            return removed;
        }

        public bool HasTasks()
        {
            return PendingTasks != null && PendingTasks.Count > 0;
        }

        public bool Remove(ListTaskViewModel taskVM)
        {
            return PendingTasks.Remove(taskVM);
        }

        public void Add(ListTaskViewModel taskVM)
        {
            PendingTasks.Add(taskVM);
        }

        public ListTaskViewModel GetFirst()
        {
            return PendingTasks.FirstOrDefault();
        }

        public void CheckAndUpdateRedial(ListTaskViewModel task)
        {
            // The match is by Task.Id, not by reference, and the flags are set on the passed task,
            // not on the queued instance.
            if (HasTasks() && PendingTasks.FirstOrDefault(x => x.Task.Id == task.Task.Id) != null)
            {
                task.TaskAlreadyFetched = true;
                task.Reserved = true;

                Log.Instance.WriteLog("Pending task updated");
            }
        }

        /// <summary>
        /// The first saved campaign stays until ClearPendingTasks; later calls leave it unchanged.
        /// </summary>
        public void TryAddOrigCampaign(Campaign orig)
        {
            if (OrigCampaign == null)
            {
                OrigCampaign = orig;
            }
        }

        /// <summary>
        /// The campaign is returned only once the queue is empty, and it is not cleared here, so
        /// repeated calls return it again until ClearPendingTasks.
        /// </summary>
        public Campaign TryGetOrigCampaign(int currentCampaignId)
        {
            if (OrigCampaign != null && !HasTasks())
                return OrigCampaign;

            return null;
        }
    }
}
