using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace MihomoLauncher.Views
{
    /// <summary>
    /// Кнопка «Сохранить» доступна, только когда в окне что-то изменено (поля, переключатели,
    /// выбор в списках и ключ snapshot) и canSave разрешает.
    /// </summary>
    public sealed class SaveGuard
    {
        private readonly Window _window;
        private readonly Wpf.Ui.Controls.Button _save;
        private readonly Func<string> _snapshot;
        private readonly Func<bool> _canSave;
        private string _initial;

        /// <summary>While true (a save in progress) the button is left alone.</summary>
        public bool Suspended { get; set; }

        private SaveGuard(Window window, Wpf.Ui.Controls.Button save, Func<string> snapshot, Func<bool> canSave)
        {
            _window = window; _save = save; _snapshot = snapshot; _canSave = canSave;
        }

        public static SaveGuard Attach(Window window, Wpf.Ui.Controls.Button save, Func<string> snapshot, Func<bool> canSave)
        {
            var g = new SaveGuard(window, save, snapshot, canSave);
            save.IsEnabled = false;
            // Polled: items change through buttons, pickers and async loads as well as typing.
            var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
            timer.Tick += (s, e) => g.Check();
            // The state the window opened with is taken once its controls are filled and laid out.
            window.Loaded += (s, e) => window.Dispatcher.BeginInvoke(new Action(() => { g._initial = g.State(); timer.Start(); }),
                DispatcherPriority.ContextIdle);
            window.Closed += (s, e) => timer.Stop();
            return g;
        }

        /// <summary>One key line per item, for the snapshot.</summary>
        public static string Join(IEnumerable items, Func<object, string> key) =>
            string.Join("\n", (items ?? new object[0]).Cast<object>().Select(key));

        private void Check()
        {
            if (Suspended || _initial == null) return;
            _save.IsEnabled = (_canSave == null || _canSave()) && State() != _initial;
        }

        private string State()
        {
            var sb = new StringBuilder(_snapshot?.Invoke() ?? "");
            Collect(_window, sb);
            return sb.ToString();
        }

        private static void Collect(DependencyObject d, StringBuilder sb)
        {
            switch (d)
            {
                case TextBox t: sb.Append('\u0001').Append(t.Text); break;
                case ToggleButton b: sb.Append('\u0002').Append(b.IsChecked); break;
                case ComboBox c: sb.Append('\u0003').Append(c.SelectedIndex); break;
            }
            foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>()) Collect(child, sb);
        }
    }
}
