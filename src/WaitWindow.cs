/*
 * Shows a fixed-size, topmost WPF dialog for an SBP payment, and reuses its one title, one text
 * and two buttons for three screens: waiting, error and success. SetScreen is the only place that
 * rewrites them, so each public method just picks the texts, whether retry shows, and the caption
 * of the close button. Retry runs the caller's action, while the close button and closing the
 * window only set the static PaymentProcessor.Cancel flag; the window stops nothing itself.
 * WaitWindowActionTag changes only the window title and the waiting text.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brarovo.Front.Api.PayKeeperSbp
{
    /// <summary>
    /// Окно ожидания оплаты по QR-коду. "Повторить" вызывает действие повтора; "Отмена"/"Закрыть",
    /// как и закрытие самого окна, выставляет PaymentProcessor.Cancel: до оплаты это отменяет платёж,
    /// после неё завершает его.
    /// </summary>
    public class WaitWindow : Window
    {
        private readonly TextBlock _title = new TextBlock { FontSize = 24, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        private readonly TextBlock _text = new TextBlock { FontSize = 16, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 12, 0, 12) };
        private readonly Button _retry = new Button { Content = "Повторить", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8) };
        private readonly Button _close = new Button { Content = "Отмена", Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8) };

        /// <summary>
        /// Virtual so that the subclass can supply its own message; StartWaiting reads it on every
        /// call.
        /// </summary>
        protected virtual string WaitingText => "Попросите покупателя отсканировать QR-код и дождитесь оплаты";

        public WaitWindow(Action retry)
        {
            Title = "Оплата СБП";
            Width = 480;
            Height = 320;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Until one of the screen methods runs, the title and text are empty and retry is
            // visible, because a Button is visible by default.
            _retry.Click += (s, e) => retry();
            _close.Click += (s, e) => PaymentProcessor.Cancel = true;
            // Any close, including the title-bar button, sets the same flag as the close button,
            // so closing the window without pressing a button still cancels.
            Closed += (s, e) => PaymentProcessor.Cancel = true;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Children = { _retry, _close } };
            Content = new StackPanel { Margin = new Thickness(20), VerticalAlignment = VerticalAlignment.Center, Children = { _title, _text, buttons } };
        }

        public void StartWaiting() => SetScreen("Ожидание оплаты", WaitingText, false, "Отмена");

        /// <summary>
        /// Only the error screen offers retry. The success screen relabels the close button to
        /// "Закрыть", but pressing it still sets Cancel.
        /// </summary>
        public void ShowErrorScreen(string title, string text) => SetScreen(title, text, true, "Отмена");

        public void ShowSuccessScreen(string title, string text) => SetScreen(title, text, false, "Закрыть");

        private void SetScreen(string title, string text, bool canRetry, string closeText)
        {
            _title.Text = title;
            _text.Text = text;
            // Collapsed rather than Hidden frees the retry button's space, so the close button
            // stays centred on its own in the horizontal panel.
            _retry.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
            _close.Content = closeText;
        }
    }

    /// <summary>
    /// Окно ожидания оплаты по метке СБП и на кассе "3 в 1".
    /// </summary>
    public class WaitWindowActionTag : WaitWindow
    {
        protected override string WaitingText => "Попросите покупателя оплатить по метке СБП или на терминале и дождитесь оплаты";

        public WaitWindowActionTag(Action retry) : base(retry)
        {
            Title = "Оплата по метке СБП";
        }
    }
}
