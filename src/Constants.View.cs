/*
 * Font sizes shared by the views, with a factor for converting them to points.
 */
namespace LorriVo.Windows
{
    static partial class Constants
    {
        //字體大小
        public const float TitleFontSize = 11.5f;
        public const float MenuFontSize = 16F;
        public const float DefaultFontSize = 14F;
        public const float DefaultFontSizeInPoints = 10.5F;
        /// <summary>
        /// The factor is 10.5 / 14 = 0.75, so a 16F size becomes 12 points.
        /// </summary>
        public const float FontSizeDipToPointsMultiplier = DefaultFontSizeInPoints / DefaultFontSize;
        public const float DescriptionFontSize = 12F;
    }
}
