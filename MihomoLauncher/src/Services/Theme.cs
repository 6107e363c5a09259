/*
 * Holds the application's colours as shared brushes, created once when the class is first used. B
 * parses each #AARRGGBB or #RRGGBB string with the WPF ColorConverter and freezes the brush.
 * Several groups reuse the same base colours at different alpha values.
 */
using System.Windows;
using System.Windows.Media;

namespace MihomoLauncher.Services
{
    // Палитра приложения. Меняешь здесь значение, меняется везде.
    public static class Theme
    {
        /// <summary>
        /// Freezing makes the brush read-only, so one instance can be shared by every element and
        /// used from any thread. A malformed string throws during type initialization, which makes
        /// the first access to any Theme member fail.
        /// </summary>
        private static SolidColorBrush B(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        // Фоны
        public static readonly SolidColorBrush WindowBg = B("#FF1B1B1F");
        /// <summary>
        /// The first hex pair is alpha, and FF means fully opaque.
        /// </summary>
        public static readonly SolidColorBrush CardBg = B("#FF2A2A30");
        public static readonly SolidColorBrush CardBgHover = B("#FF34343C");
        public static readonly SolidColorBrush CardBorder = B("#FF3C3C46");
        public static readonly SolidColorBrush CardBorderHover = B("#FF5E82C4");
        public static readonly SolidColorBrush ListBg = B("#FF1F1F24");
        /// <summary>
        /// Same RGB as CardBorderHover but at alpha 4D, so the selection tints the row and the
        /// content stays visible.
        /// </summary>
        public static readonly SolidColorBrush SelectionBg = B("#4D5E82C4");

        // Плитки
        public static readonly SolidColorBrush TileBg = B("#FF2A2A30");
        /// <summary>
        /// TileBg, TileBorder and TileBorderHover repeat the card values; only the tile hover
        /// background differs.
        /// </summary>
        public static readonly SolidColorBrush TileBgHover = B("#FF313A4E");
        public static readonly SolidColorBrush TileBorder = B("#FF3C3C46");
        public static readonly SolidColorBrush TileBorderHover = B("#FF5E82C4");
        /// <summary>
        /// Disabled tiles use a darker fill and border than enabled tiles.
        /// </summary>
        public static readonly SolidColorBrush TileDisabledBg = B("#FF222226");
        public static readonly SolidColorBrush TileDisabledBorder = B("#FF2E2E34");

        // Чипы
        public static readonly SolidColorBrush ChipBg = B("#09FFFFFF");
        /// <summary>
        /// Chip colours are white or the accent blue at low alpha, so they lighten whatever they
        /// sit on.
        /// </summary>
        public static readonly SolidColorBrush ChipBorder = B("#17FFFFFF");
        public static readonly SolidColorBrush ChipBgHover = B("#2E5E82C4");

        // Подложки строк и плашек по цвету состояния
        public static readonly SolidColorBrush PlateGreenBg = B("#1A8FB89B");
        /// <summary>
        /// Each plate family reuses an accent's RGB: green matches AccentGreen, amber AccentAmber
        /// and red AccentRed. The hover variants only raise the alpha of the same colour.
        /// </summary>
        public static readonly SolidColorBrush PlateGreenBorder = B("#428FB89B");
        public static readonly SolidColorBrush PlateGreenBgHover = B("#338FB89B");
        public static readonly SolidColorBrush PlateGreenBorderHover = B("#808FB89B");
        public static readonly SolidColorBrush PlateAmberBg = B("#1AD9BC8C");
        public static readonly SolidColorBrush PlateAmberBorder = B("#4DD9BC8C");
        public static readonly SolidColorBrush PlateAmberBgHover = B("#33D9BC8C");
        public static readonly SolidColorBrush PlateAmberBorderHover = B("#8CD9BC8C");
        public static readonly SolidColorBrush PlateRedBg = B("#1AD98C84");
        public static readonly SolidColorBrush PlateRedBorder = B("#4DD98C84");
        public static readonly SolidColorBrush PlateRedBgHover = B("#33D98C84");
        public static readonly SolidColorBrush PlateRedBorderHover = B("#8CD98C84");
        /// <summary>
        /// Neutral plates are white at very low alpha, with no accent colour behind them.
        /// </summary>
        public static readonly SolidColorBrush PlateNeutralBg = B("#08FFFFFF");
        public static readonly SolidColorBrush PlateNeutralBorder = B("#0FFFFFFF");

        // Пикер прокси
        public static readonly SolidColorBrush PickerBorder = B("#FF45454F");
        /// <summary>
        /// PickerRowHover has the same value as PlateNeutralBorder, and the current row uses a
        /// slightly lower alpha.
        /// </summary>
        public static readonly SolidColorBrush PickerRowHover = B("#0FFFFFFF");
        public static readonly SolidColorBrush PickerRowCurrent = B("#0DFFFFFF");

        // Тексты
        public static readonly SolidColorBrush TextPrimary = B("#FFF1F1F4");
        /// <summary>
        /// Text colours step down in brightness from primary to muted, and TextDisabled is slightly
        /// darker than TextMuted.
        /// </summary>
        public static readonly SolidColorBrush TextSecondary = B("#FFA2A2AC");
        public static readonly SolidColorBrush TextMuted = B("#FF74747E");
        public static readonly SolidColorBrush TextDisabled = B("#FF6E6E78");

        // Цвета состояний
        public static readonly SolidColorBrush AccentGreen = B("#FF8FB89B");
        public static readonly SolidColorBrush AccentRed = B("#FFD98C84");
        /// <summary>
        /// ConflictIcon is a darker shade of the red used by AccentRed.
        /// </summary>
        public static readonly SolidColorBrush ConflictIcon = B("#FFB06A64");
        public static readonly SolidColorBrush AccentAmber = B("#FFD9BC8C");
        public static readonly SolidColorBrush AccentBlue = B("#FFAAB9D6");
        public static readonly SolidColorBrush AccentGrey = B("#FF8A909A");

        // Спидометр
        public static readonly SolidColorBrush SpeedRed = B("#FFEF6B6B");
        /// <summary>
        /// The speed colours form their own opaque set, separate from the accent colours.
        /// </summary>
        public static readonly SolidColorBrush SpeedAmber = B("#FFE9B64E");
        public static readonly SolidColorBrush SpeedGreen = B("#FF6FCF8F");
        public static readonly SolidColorBrush SpeedBlue = B("#FF5AA9FF");
        public static readonly SolidColorBrush SpeedTrack = B("#FF45454A");

        // Иконки
        public static readonly SolidColorBrush ChipIconBright = B("#FFD6D6DA");
        /// <summary>
        /// NicWifiOk is declared here with the icons, apart from the other adapter-state colours
        /// below.
        /// </summary>
        public static readonly SolidColorBrush NicWifiOk = B("#FF5B86E5");

        // Состояние сетевого адаптера
        public static readonly SolidColorBrush NicWiredOk = B("#FF7FD39B");
        public static readonly SolidColorBrush NicTrouble = B("#FFEC8A4B");
        public static readonly SolidColorBrush NicOff = B("#FFCFC8E3");

        // Рамка и заливка переключателя защиты
        public static readonly SolidColorBrush GuardBorder = B("#99A78BFA");
        /// <summary>
        /// GuardSwitchFill has the same value as GuardBorder, and the hover variant raises alpha
        /// from 99 to BF.
        /// </summary>
        public static readonly SolidColorBrush GuardSwitchFill = B("#99A78BFA");
        public static readonly SolidColorBrush GuardSwitchFillHover = B("#BFA78BFA");

        // Цветные полосы сообщений: фон / рамка / текст
        public static readonly SolidColorBrush BannerInfoBg = B("#FF20242E");
        /// <summary>
        /// Each banner kind has its own background, border and text. BannerInfoText equals
        /// AccentBlue and BannerWarnText equals AccentAmber.
        /// </summary>
        public static readonly SolidColorBrush BannerInfoBorder = B("#FF333B49");
        public static readonly SolidColorBrush BannerInfoText = B("#FFAAB9D6");
        public static readonly SolidColorBrush BannerOkBg = B("#FF1C241F");
        public static readonly SolidColorBrush BannerOkBorder = B("#FF323D34");
        public static readonly SolidColorBrush BannerOkText = B("#FFA0C0A9");
        public static readonly SolidColorBrush BannerWarnBg = B("#FF2E2719");
        public static readonly SolidColorBrush BannerWarnBorder = B("#FF564A2A");
        public static readonly SolidColorBrush BannerWarnText = B("#FFD9BC8C");

        // Нейтральный значок: фон / рамка / текст
        public static readonly SolidColorBrush BadgeNeutralBg = B("#FF26262C");
        /// <summary>
        /// BadgeNeutralBorder and BadgeNeutralText repeat CardBorder and TextSecondary.
        /// </summary>
        public static readonly SolidColorBrush BadgeNeutralBorder = B("#FF3C3C46");
        public static readonly SolidColorBrush BadgeNeutralText = B("#FFA2A2AC");

        // Плейсхолдер: подложка и текст
        public static readonly SolidColorBrush PlaceholderBg = B("#FF26344E");
        public static readonly SolidColorBrush PlaceholderText = B("#FF93ABDA");

        // Оверлей диалогов
        public static readonly SolidColorBrush OverlayScrim = B("#1B1B1F");
        /// <summary>
        /// OverlayBackdrop is black at alpha 99. The scrim above it is written without an alpha
        /// pair, so ColorConverter makes it opaque, with the same RGB as WindowBg.
        /// </summary>
        public static readonly SolidColorBrush OverlayBackdrop = B("#99000000");
        public static readonly SolidColorBrush OverlayCardBg = B("#FF2C2C33");
        public static readonly SolidColorBrush OverlayBody = B("#FFC9C9D2");

        // Цвет тени
        public static readonly Color ShadowColor = (Color)ColorConverter.ConvertFromString("#66000000");
    }
}
