/*
 * Three checklist item states, numbered 0, 1 and 2 in declared order.
 */
namespace Liveborn.Debrief.HBB
{
    public enum HBBCheckListItemType
    {
        Question, 
        Fail, 
        Pass
    }
}
