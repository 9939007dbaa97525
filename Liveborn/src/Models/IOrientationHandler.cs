namespace Liveborn.Models
{
    /// <summary>
    /// Platform service locking the screen orientation.
    /// </summary>
    public interface IOrientationHandler
    {
        void ForceLandscape();

        void ForcePortrait();
    }
}
