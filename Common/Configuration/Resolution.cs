namespace Configuration
{
    /// <summary>
    /// The resolution jobs are rendered at for analysis; zero (NoRendering, also called Off)
    /// switches rendering off.
    /// </summary>
    public enum Resolution
    {
        NoRendering = 0,
        Off = NoRendering,
        Dpi75 = 75,
        Dpi150 = 150,
        Dpi300 = 300,
        Dpi600 = 600
    }

    public static class ResolutionExtensions
    {
        public static int ToDpi(this Resolution resolution)
        {
            return (int)resolution;
        }
    }
}
