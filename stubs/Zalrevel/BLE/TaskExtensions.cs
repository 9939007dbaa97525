// Stand-in for the maker's fire-and-forget helper in Zalrevel.BLE.
using System;
using System.Threading.Tasks;

namespace Zalrevel.BLE
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Lets the task run on without awaiting it; a fault is logged instead of being lost.
        /// </summary>
        public static async void SafeFireAndForget(this Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error("Fire-and-forget task failed", e, "TASK01");
            }
        }
    }
}
