namespace Liveborn.Models
{
    /// <summary>
    /// Values of Session.Outcome (0 dead, 1 alive).
    /// </summary>
    public static class SessionOutcome
    {
        public const int None = -1;
    }
}
