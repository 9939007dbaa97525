namespace Liveborn.Tabs.SessionHistory
{
    /// <summary>
    /// Sortable columns of the history list. The member names are also the keys of
    /// SessionHistorySortHelper.SortColumns.
    /// </summary>
    public enum SortPriority
    {
        ByDate,
        BySessionId,
        ByDuration,
        ByClinical
    }
}
