/*
 * Sorts the session history rows by one chosen column and reverses that column's direction on
 * every call, keeping each column's direction in SortColumns. Callers must first fill SortColumns
 * with the keys ByDate, ByDuration, BySessionId and ByClinical. An empty dictionary throws, and a
 * missing key fails on the dictionary lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat.Forms;

namespace Liveborn.Tabs.SessionHistory
{
    public class SessionHistorySortHelper
    {
        /// <summary>
        /// Maps a column key to the direction of its next sort: true sorts descending, false
        /// ascending.
        /// </summary>
        public readonly Dictionary<string, bool> SortColumns = new Dictionary<string, bool>();

        public List<SessionHistoryListViewCellViewModel> Sort(List<SessionHistoryListViewCellViewModel> listToSort, SortPriority sortPriority)
        {
            if (SortColumns.Count == 0)
            {
                throw new Exception("SortColumns must be populated!");
            }

            switch (sortPriority)
            {
                case SortPriority.ByDuration:
                    // Uses the stored flag and then flips it, so two calls in a row give
                    // descending, then ascending. Moyo-only rows have a null span and come first
                    // when ascending.
                    var byDuration = SortColumns["ByDuration"];
                    SortColumns["ByDuration"] = !byDuration;

                    return byDuration
                        ? listToSort.OrderByDescending(arg => arg.DurationTimeSpan).ToList()
                        : listToSort.OrderBy(arg => arg.DurationTimeSpan).ToList();
                case SortPriority.BySessionId:
                    var bySessionId = SortColumns["BySessionId"];
                    SortColumns["BySessionId"] = !bySessionId;

                    return bySessionId
                        ? listToSort.OrderByDescending(arg => arg.CaseId).ToList()
                        : listToSort.OrderBy(arg => arg.CaseId).ToList();
                case SortPriority.ByClinical:
                    var byClinical = SortColumns["ByClinical"];
                    SortColumns["ByClinical"] = !byClinical;

                    // False orders before true, so ascending puts non-clinical sessions first.
                    return byClinical
                        ? listToSort.OrderByDescending(arg => arg.ClinicalSession).ToList()
                        : listToSort.OrderBy(arg => arg.ClinicalSession).ToList();
                // Any other priority sorts by date.
                default:
                    // StartTime holds the local start, so ascending lists the oldest session
                    // first.
                    var byDate = SortColumns["ByDate"];
                    SortColumns["ByDate"] = !byDate;

                    return byDate
                        ? listToSort.OrderByDescending(arg => arg.StartTime).ToList()
                        : listToSort.OrderBy(arg => arg.StartTime).ToList();
            }
        }

        public Icon GetIconForSortPriority(string key)
        {
            // Read before Sort flips the flag, it shows the direction that Sort then applies.
            return SortColumns[key] ? Icon.SortVerticalDownBold : Icon.SortVerticalUpBold;
        }
    }
}
