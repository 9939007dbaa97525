namespace Liveborn.Models
{
    /// <summary>
    /// Platform service keeping the screen on while disabled is true.
    /// </summary>
    public interface IScreenLockManager
    {
        void DisableScreenLock(bool disabled);
    }
}
