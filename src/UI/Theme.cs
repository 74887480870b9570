/*
 * Central palette, spacing and font source for the WinForms UI: layout builders such as UiFactory
 * read its constants for fixed heights, paddings and corner radii, and its colors for backgrounds,
 * borders and text. Named accent colors come in strong and soft pairs, so a caller can pick both
 * tones from one name. The font helpers return a new Font on each call.
 */
using System.Drawing;

namespace CysaLin.UI
{
    internal static class Theme
    {
        /// <summary>
        /// Integer layout sizes; UiFactory uses ActionHeight, StandardCardPadding and the radius
        /// values directly as control Height, Padding and CornerRadius.
        /// </summary>
        public const int SidebarWidth = 228;
        public const int SidebarCompactWidth = 76;
        public const int PageMaxWidth = 1180;
        public const int WorkspaceMaxWidth = 1080;
        public const int PageTop = 22;
        public const int PageGutter = 26;
        public const int HeaderGap = 14;
        public const int ToolHeaderHeight = 82;
        public const int UploadAreaHeight = 172;
        public const int EmptyUploadAreaHeight = 360;
        public const int ActionHeight = 46;
        public const int StandardCardPadding = 22;
        public const int SectionGap = 14;
        public const int TableHeaderHeight = 42;
        public const int TableRowHeight = 44;
        public const int CompactBreakpoint = 760;
        public const int HomeTileHeight = 100;
        public const int HomeGridGap = 16;
        /// <summary>
        /// Corner radii in three steps; Card uses RadiusLarge and EmptyState uses RadiusMedium.
        /// </summary>
        public const int RadiusSmall = 8;
        public const int RadiusMedium = 12;
        public const int RadiusLarge = 16;

        public static readonly Color Window = Color.FromArgb(246, 248, 251);
        public static readonly Color Sidebar = Color.FromArgb(250, 251, 253);
        public static readonly Color Surface = Color.White;
        public static readonly Color SurfaceMuted = Color.FromArgb(247, 249, 252);
        public static readonly Color SurfaceHover = Color.FromArgb(249, 251, 255);
        public static readonly Color Border = Color.FromArgb(225, 230, 238);
        public static readonly Color BorderStrong = Color.FromArgb(203, 212, 225);
        public static readonly Color Divider = Color.FromArgb(232, 236, 242);
        public static readonly Color Focus = Color.FromArgb(117, 151, 231);
        public static readonly Color TableHeader = Color.FromArgb(246, 248, 252);
        public static readonly Color TableAlternate = Color.FromArgb(251, 252, 254);
        public static readonly Color TableHover = Color.FromArgb(246, 249, 255);
        public static readonly Color TableSelected = Color.FromArgb(235, 241, 255);

        /// <summary>
        /// Three text tones from strongest to faintest; EmptyState uses TextMuted for its icon and
        /// TextSecondary for its label.
        /// </summary>
        public static readonly Color Text = Color.FromArgb(20, 29, 43);
        public static readonly Color TextSecondary = Color.FromArgb(77, 91, 112);
        public static readonly Color TextMuted = Color.FromArgb(126, 139, 158);

        /// <summary>
        /// AccentHover and AccentPressed step progressively darker from Accent, while the two Soft
        /// tones are light tints of the same hue.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(58, 105, 224);
        public static readonly Color AccentHover = Color.FromArgb(47, 91, 202);
        public static readonly Color AccentPressed = Color.FromArgb(39, 76, 173);
        public static readonly Color AccentSoft = Color.FromArgb(235, 241, 255);
        public static readonly Color AccentSoftHover = Color.FromArgb(224, 233, 255);

        /// <summary>
        /// Status colors, each paired with a pale Soft tint of the same hue.
        /// </summary>
        public static readonly Color Success = Color.FromArgb(24, 139, 91);
        public static readonly Color SuccessSoft = Color.FromArgb(231, 247, 239);
        public static readonly Color Warning = Color.FromArgb(190, 112, 22);
        public static readonly Color WarningSoft = Color.FromArgb(255, 244, 226);
        public static readonly Color Error = Color.FromArgb(199, 57, 65);
        public static readonly Color ErrorSoft = Color.FromArgb(255, 237, 239);
        public static readonly Color Info = Color.FromArgb(55, 104, 201);
        public static readonly Color InfoSoft = Color.FromArgb(236, 242, 255);

        /// <summary>
        /// Adds 0.55 pt to every requested size, e.g. UiFont(18.5f, Bold) yields a 19.05 pt font;
        /// the caller owns the returned Font, which is disposable.
        /// </summary>
        public static Font UiFont(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Microsoft YaHei UI", size + 0.55f, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Unlike UiFont, the size is used exactly as given, so icon glyphs get no extra 0.55 pt.
        /// </summary>
        public static Font IconFont(float size)
        {
            return new Font("Segoe Fluent Icons", size, FontStyle.Regular, GraphicsUnit.Point);
        }

        public static Color AccentByName(string name)
        {
            // Null becomes empty and the name is lowercased, so "Purple" and "purple" match, and
            // unknown or null names fall back to Accent.
            switch ((name ?? string.Empty).ToLowerInvariant())
            {
                case "purple":
                    return Color.FromArgb(121, 83, 190);
                case "orange":
                    return Color.FromArgb(218, 116, 36);
                case "green":
                    return Color.FromArgb(27, 145, 103);
                default:
                    return Accent;
            }
        }

        public static Color SoftByName(string name)
        {
            // Mirrors AccentByName with the same keys, returning the soft tint for each name and
            // AccentSoft otherwise; both switches must gain any new name together.
            switch ((name ?? string.Empty).ToLowerInvariant())
            {
                case "purple":
                    return Color.FromArgb(244, 239, 252);
                case "orange":
                    return Color.FromArgb(255, 241, 229);
                case "green":
                    return Color.FromArgb(231, 247, 241);
                default:
                    return AccentSoft;
            }
        }
    }
}
