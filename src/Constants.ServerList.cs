/*
 * Fixed sizes for the server list's buttons and the right-side menu buttons, plus the server
 * list's gap and font sizes. Button sizes are kept both as float widths and as SizeF pairs.
 */
using System.Drawing;

namespace LorriVo.Windows
{
    static partial class Constants
    {        
        public const float ServerListRemoveButtonWidth = 28F;
        public const float ServerListButtonWidth = 34F;
        public const float ServerListRemoveButtonIconWidth = 14F;
        public const float ServerListButtonIconWidth = 20F;
        public const float MenuRightButtonSizeHeight = 26F;
        public const float MenuRightButtonSizeWidth = 36F;
        public const float MenuRightButtonIconWidth = 16F;

        /// <summary>
        /// Each SizeF repeats a float constant above, so changing one without the other lets them
        /// fall out of step.
        /// </summary>
        public static readonly SizeF ServerListRemoveButtonSize = new SizeF(28F, 28F);
        public static readonly SizeF ServerListRemoveButtonIconSize = new SizeF(14F, 14F);

        public static readonly SizeF ServerListButtonSize = new SizeF(34F, 34F);
        public static readonly SizeF ServerListButtonIconSize = new SizeF(20F, 20F);

        /// <summary>
        /// This button is not square: 36 wide by 26 high, matching MenuRightButtonSizeWidth and
        /// MenuRightButtonSizeHeight.
        /// </summary>
        public static readonly SizeF MenuRightButtonSize = new SizeF(36F, 26F);
        public static readonly SizeF MenuRightButtonIconSize = new SizeF(16F, 16F);

        public const int ServerListGapWidth = 6;

        public const int ServerListNameFontSize = 18;
        public const int ServerListVersionFontSize = 13;
        public const int ServerListDescriptionFontSize = 12;
    }
}
