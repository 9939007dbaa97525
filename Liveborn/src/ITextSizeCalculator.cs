namespace Liveborn
{
    /// <summary>
    /// Platform service measuring the space a text takes at a font size.
    /// </summary>
    public interface ITextSizeCalculator
    {
        double CalculateHeight(string text, float fontSize);

        double CalculateWidth(string text, float fontSize);
    }
}
