using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using MihomoLauncher.Models;
using MihomoLauncher.Services;

namespace MihomoLauncher.Views
{
    /// <summary>
    /// Добавление/редактирование слота. Тип определяется автоматически по содержимому.
    /// Вставить можно сразу НЕСКОЛЬКО VPN-ссылок (или целый список с подписки) - диалог
    /// создаст по слоту на каждую, с авто-именами.
    /// </summary>
    public partial class EditSlotDialog : Wpf.Ui.Controls.FluentWindow
    {
        private readonly VpnSlot? _editing;
        private readonly List<string> _taken;
        private string _autoName = "";
        private bool _loaded;

        // Простые слоты, созданные этим диалогом. Содержит одну запись при обычном добавлении
        // и по записи на каждую VPN-ссылку при пакетном добавлении. Обычный Result
        // сохраняет первый результат для совместимости со старыми вызовами.
        public VpnSlot? Result => Results.FirstOrDefault();
        public List<VpnSlot> Results { get; private set; } = new List<VpnSlot>();

        public EditSlotDialog(VpnSlot? existing, IEnumerable<string>? otherNames = null)
        {
            InitializeComponent();
            _editing = existing;
            // Имена уже существующих слотов (кроме редактируемого) - чтобы авто-имена ссылок
            // не совпадали ни с чем, и при пакетном добавлении - друг с другом.
            _taken = (otherNames ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            // Заголовок: добавление или редактирование.
            Title = existing == null ? Loc.T("Slot_TitleAdd") : Loc.T("Slot_TitleEdit");
            Bar.Title = Title;

            if (existing != null)
            {
                TxtName.Text = existing.Name;
                TxtValue.Text = existing.Value ?? "";
                ChkEnabled.IsChecked = existing.Enabled;
                // A stored interval of zero or less is shown as 48 hours, the same default used
                // for new slots and in OnSave.
                TxtInterval.Text = (existing.UpdateIntervalHours > 0 ? existing.UpdateIntervalHours : 48).ToString();
            }
            else
            {
                ChkEnabled.IsChecked = true;
                TxtInterval.Text = "48";
                // Удобство: если в буфере обмена уже лежит ссылка, подставляем её сразу.
                try
                {
                    // Clipboard access can throw when another process holds the clipboard. A
                    // failure here just leaves the field empty.
                    if (System.Windows.Clipboard.ContainsText())
                    {
                        var clip = System.Windows.Clipboard.GetText() ?? "";
                        // The clipboard is only used when at least one of its lines is a
                        // recognised link. The whole trimmed text is then inserted, including any
                        // unrecognised lines.
                        if (Lines(clip).Any(l => ShareLinks.Detect(l).Ok)) TxtValue.Text = clip.Trim();
                    }
                }
                catch { }
            }

            Refresh();
            // Сохранить можно только когда значение поля заполнено:
            // пустое поле в новом слоте - частая случайная ошибка. При редактировании
            // проверка не нужна.
            SaveGuard.Attach(this, BtnSave, null,
                existing == null ? new Func<bool>(() => !string.IsNullOrWhiteSpace(TxtValue.Text)) : null);
            // _loaded is set only after the first fit, so RefitHeight does nothing until the
            // window has been shown.
            Loaded += (s, e) => { UiHelpers.FitHeightToContent(this); _loaded = true; };
        }

        /// <summary>
        /// Splits on both CR and LF, so CRLF line ends leave no empty entries. Each line is trimmed
        /// and blank lines are dropped, so "a\r\n\r\n b " becomes ["a", "b"].
        /// </summary>
        private static List<string> Lines(string text)
            => (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        // При переключении блоков высота окна могла не дорасти до содержимого -
        // пересчитываем её после загрузки окна.
        private void RefitHeight()
        {
            if (!_loaded) return;
            // Restores automatic height in case the window size was set explicitly. The fit is
            // queued at Background priority so it runs after layout has measured the panels that
            // were just shown or hidden.
            SizeToContent = SizeToContent.Height;
            Dispatcher.BeginInvoke(new Action(() => UiHelpers.FitHeightToContent(this)),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void OnValueChanged(object sender, RoutedEventArgs e) => Refresh();

        private void Refresh()
        {
            if (LblDetected == null || PnlInterval == null || PnlName == null) return; // во время InitializeComponent
            var lines = Lines(TxtValue.Text);
            var infos = lines.Select(KindOf).ToList();
            // The interval panel appears as soon as any recognised line is a subscription.
            bool anySub = infos.Any(i => i.Ok && i.Kind == VpnSlotKind.ClashSub);

            if (lines.Count == 0)
            {
                LblDetected.Visibility = Visibility.Collapsed;
                PnlName.Visibility = Visibility.Visible; // имя можно задать и сразу
            }
            else if (lines.Count == 1)
            {
                var info = infos[0];
                LblDetected.Visibility = Visibility.Visible;
                LblDetected.Foreground = info.Ok ? Theme.AccentGreen : Theme.AccentRed;
                LblDetected.Text = info.Ok ? Loc.T("Slot_Detected", info.Label) : Loc.T("Slot_NotRecognized");
                PnlName.Visibility = Visibility.Visible;
                // Авто-имя (не текст подсказки): если имя пустое или равно предыдущему авто-имени
                var cur = (TxtName.Text ?? "").Trim();
                // An auto-name replaces the name only while the field is empty or still holds the
                // last auto-name. A name the user typed survives later edits of the value.
                if (info.Ok && (cur.Length == 0 || cur == _autoName))
                {
                    _autoName = ShareLinks.AutoName(info, _taken);
                    TxtName.Text = _autoName;
                }
            }
            else
            {
                // Больше одной строки -> пакет: слот на каждую VPN-ссылку, имя - всегда авто.
                int bad = infos.Count(i => !i.Ok);
                // Labels are counted per group. For example, labels A, A, B give "A ×2, B".
                var kinds = infos.Where(i => i.Ok).GroupBy(i => i.Label)
                                 .Select(g => g.Count() > 1 ? g.Key + " ×" + g.Count() : g.Key);
                LblDetected.Visibility = Visibility.Visible;
                LblDetected.Foreground = bad == 0 ? Theme.AccentGreen : Theme.BannerWarnText;
                LblDetected.Text = Loc.T("Slot_DetectedMany", infos.Count - bad, string.Join(", ", kinds))
                    + (bad > 0 ? " " + Loc.T("Slot_DetectedBad", bad) : "");
                // In a batch, new slots always get automatic names, so the name field is hidden.
                // When editing it stays visible, because OnSave rejects more than one line anyway.
                PnlName.Visibility = _editing == null ? Visibility.Collapsed : Visibility.Visible;
            }

            PnlInterval.Visibility = anySub ? Visibility.Visible : Visibility.Collapsed;
            // Кнопки подписки показываем только при редактировании сохранённой подписки
            // с неизменённой ссылкой. Вставленную ссылку на подписку ещё нужно сохранить.
            PnlSubButtons.Visibility = ShowSubscription != null && _editing != null
                && _editing.Kind == VpnSlotKind.ClashSub && lines.Count == 1
                && lines[0] == (_editing.Value ?? "").Trim()
                    ? Visibility.Visible : Visibility.Collapsed;
            RefitHeight();
        }

        // Обработчик кнопок подписки: true - обновить, false - показать содержимое.
        public Action<bool>? ShowSubscription
        {
            get => _showSubscription;
            set
            {
                _showSubscription = value;
                // Refresh checks whether this handler is set, so the subscription buttons update
                // when it is assigned.
                Refresh();
            }
        }
        private Action<bool>? _showSubscription;

        private void OnRefreshSub(object sender, RoutedEventArgs e) => ShowSubscription?.Invoke(true);
        private void OnSubContents(object sender, RoutedEventArgs e) => ShowSubscription?.Invoke(false);

        // Тип строки; при редактировании слота неизменённое значение принимаем с тем же видом,
        // что у него и был, даже если оно само по себе не распознаётся.
        private ShareLinkInfo KindOf(string line)
        {
            var info = ShareLinks.Detect(line);
            // The stored value is trimmed before comparing, because Lines trims every line.
            if (!info.Ok && _editing != null && line == (_editing.Value ?? "").Trim())
            { info.Ok = true; info.Kind = _editing.Kind; info.Label = _editing.Kind.ToString(); }
            return info;
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = Loc.T("Slot_PickConfTitle"), Filter = Loc.T("Slot_PickConfFilter") };
            if (dlg.ShowDialog(this) == true) TxtValue.Text = dlg.FileName;
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            var lines = Lines(TxtValue.Text);
            if (lines.Count == 0)
            {
                await OverlayDialog.MessageAsync(this, Loc.T("Slot_NotFilled"), Loc.T("Slot_NeedValue"), "OK"); TxtValue.Focus(); return;
            }
            // При редактировании - только одно значение: иначе оно просто потерялось бы,
            // а пользователь думал, что сохранилось.
            if (_editing != null && lines.Count > 1)
            {
                await OverlayDialog.MessageAsync(this, Loc.T("Slot_NotFilled"), Loc.T("Slot_OneWhenEditing"), "OK"); TxtValue.Focus(); return;
            }
            var infos = lines.Select(KindOf).ToList();
            // Неузнанные строки не игнорируем: иначе они незаметно пропадали, а пользователь
            // думал, что всё сохранилось. Проверяем ДО построения результатов.
            var bad = lines.Where((l, i) => !infos[i].Ok).ToList();
            if (bad.Count > 0)
            {
                await OverlayDialog.MessageAsync(this, Loc.T("Slot_NotRecognizedTitle"),
                    Loc.T("Slot_NotRecognizedList", string.Join("\n• ", bad.Select(Short))), "OK");
                TxtValue.Focus(); return;
            }
            int interval;
            // A missing, non-numeric, zero or negative interval falls back to 48 hours.
            if (!int.TryParse((TxtInterval.Text ?? "").Trim(), out interval) || interval <= 0) interval = 48;
            bool enabled = ChkEnabled.IsChecked == true;

            // Сохранённые VPN всегда раскладываем в независимые слоты: ровно один узел на слот.
            var taken = new List<string>(_taken);
            var results = new List<VpnSlot>();
            for (int i = 0; i < infos.Count; i++)
            {
                var info = infos[i];
                // Имя: при одной строке - из поля (или авто), при нескольких - авто-имя.
                var name = lines.Count == 1 ? (TxtName.Text ?? "").Trim() : "";
                if (name.Length == 0) name = ShareLinks.AutoName(info, taken);
                taken.Add(name);
                results.Add(new VpnSlot
                {
                    Id = _editing != null ? _editing.Id : Guid.NewGuid().ToString("N"),
                    Name = name,
                    Kind = info.Kind,
                    Value = info.Value,
                    Enabled = enabled,
                    UpdateIntervalHours = interval
                });
            }
            // Results is assigned before DialogResult, so the caller can read it once ShowDialog
            // returns.
            Results = results;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Long values are cut to 60 characters plus an ellipsis to keep the error list readable.
        /// </summary>
        private static string Short(string s) => s.Length <= 60 ? s : s.Substring(0, 60) + "…";

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
