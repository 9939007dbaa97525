/*
 * Immutable result of an episode match check: whether it matched and, if not, the reason.
 */
namespace Zalrevel.NeoBeat.Forms.BLE
{
    public class EpisodeMatchCheckResult
    {
        public EpisodeMatchCheckResult(bool isMatch, string errorMessage)
        {
            IsMatch = isMatch;
            ErrorMessage = errorMessage;
        }

        public bool IsMatch { get; }

        public string ErrorMessage { get; }
    }
}
