/*
 * A WPF page collects a six-digit code across six one-character text boxes and submits it through
 * TvLinkService. Paste, typing, text-change and key handlers keep each box to one digit, move
 * focus forward and back, and spread multi-digit text through Fill. Every change ends in
 * UpdateButtonState, which enables the link button only for a full code while no request is
 * running. LinkButton_Click sets _isLinking, awaits the service, then navigates back or clears the
 * boxes, and its finally block restores the button.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanratra.VPN.Services;

namespace Lanratra.VPN
{
    /// <summary>
    /// TV account linking page. The user enters the 6-digit code shown on the
    /// TV screen to link the TV to this account.
    /// </summary>
    public partial class TvLinkPage : Page
    {
        private readonly TvLinkService _service = new TvLinkService();
        private TextBox[] _boxes;
        private bool _isLinking;

        public TvLinkPage()
        {
            InitializeComponent();
            // The array order is the digit order of the code, and SetupCodeInputs must run after
            // this assignment because it loops over _boxes.
            _boxes = new[] { Code1, Code2, Code3, Code4, Code5, Code6 };
            SetupCodeInputs();
            Loaded += (s, e) => Code1.Focus();
        }

        // ------------------------------------------------------------------
        // Code entry
        // ------------------------------------------------------------------
        private string EnteredCode
            => string.Concat((_boxes ?? Array.Empty<TextBox>()).Select(b => b.Text));

        private void SetupCodeInputs()
        {
            foreach (TextBox box in _boxes)
            {
                // Pasting a whole code spreads it over the boxes.
                DataObject.AddPastingHandler(box, (s, e) =>
                {
                    if (!e.DataObject.GetDataPresent(typeof(string)))
                        return;

                    // Only digits survive, so pasting "12-34 56" yields "123456".
                    var digits = new string(((string)e.DataObject.GetData(typeof(string)))
                        .Where(char.IsDigit).ToArray());
                    // The default paste is cancelled before the empty check, so a paste with no
                    // digits inserts nothing at all.
                    e.CancelCommand();

                    if (digits.Length == 0)
                        return;

                    // Six or more digits always start at the first box; fewer start at the box
                    // pasted into, so "789" pasted into Code3 fills the third, fourth and fifth
                    // boxes.
                    Fill(digits.Length >= 6 ? 0 : Array.IndexOf(_boxes, box), digits);
                });

                // Only digits, one character per box.
                box.PreviewTextInput += (s, e) =>
                {
                    // Only the first character of the typed text is checked for being a digit.
                    if (e.Text.Length == 0 || !char.IsDigit(e.Text[0]))
                        e.Handled = true;
                };

                box.TextChanged += (s, e) =>
                {
                    var current = (TextBox)s;

                    // Fill writes one character into each box, which raises TextChanged again with
                    // a single character and moves focus on.
                    if (current.Text.Length > 1)
                    {
                        // Several characters in a single box are spread over the boxes.
                        var digits = new string(current.Text.Where(char.IsDigit).ToArray());
                        Fill(Array.IndexOf(_boxes, current), digits);
                        return;
                    }

                    // One digit moves focus to the next box; the last box keeps focus.
                    if (current.Text.Length == 1)
                    {
                        int idx = Array.IndexOf(_boxes, current);
                        if (idx < _boxes.Length - 1)
                            _boxes[idx + 1].Focus();
                    }

                    UpdateButtonState();
                };

                box.PreviewKeyDown += (s, e) =>
                {
                    var current = (TextBox)s;

                    // Backspace in an empty box clears the previous box and moves back to it; the
                    // key is marked handled even in the first box.
                    if (e.Key == Key.Back && string.IsNullOrEmpty(current.Text))
                    {
                        int idx = Array.IndexOf(_boxes, current);
                        if (idx > 0)
                        {
                            _boxes[idx - 1].Text = string.Empty;
                            _boxes[idx - 1].Focus();
                        }
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Return && LinkButton.IsEnabled)
                    {
                        // Enter submits only when the button is enabled, that is with six digits
                        // and no request running.
                        LinkButton_Click(LinkButton, new RoutedEventArgs());
                        e.Handled = true;
                    }
                };

                // Selecting on focus makes a typed digit replace the box's existing one.
                box.GotFocus += (s, e) => ((TextBox)s).SelectAll();
            }
        }

        private void Fill(int startIndex, string digits)
        {
            // A start of -1 from IndexOf is clamped to 0.
            if (startIndex < 0)
                startIndex = 0;

            int last = startIndex;
            // Digits beyond the last box are dropped: a start of 4 with "123" writes "1" and "2"
            // into the last two boxes, and last becomes 5.
            for (int i = 0; i < digits.Length && startIndex + i < _boxes.Length; i++)
            {
                _boxes[startIndex + i].Text = digits[i].ToString();
                last = startIndex + i;
            }

            _boxes[last].Focus();
            _boxes[last].CaretIndex = _boxes[last].Text.Length;
            UpdateButtonState();
        }

        private void UpdateButtonState()
        {
            // _isLinking keeps the button disabled during a request even with a full code.
            LinkButton.IsEnabled = !_isLinking && EnteredCode.Length == 6;
        }

        private void ClearCode()
        {
            foreach (var box in _boxes)
                box.Text = string.Empty;

            Code1.Focus();
            UpdateButtonState();
        }

        // ------------------------------------------------------------------
        // Linking
        // ------------------------------------------------------------------
        private async void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            string code = EnteredCode;
            // The length is checked again because Enter also calls this method.
            if (code.Length != 6)
            {
                StatusText.Text = "Please enter the complete 6-digit code.";
                return;
            }

            // The flag is set before UpdateButtonState so the button is disabled at once, blocking
            // a second submission.
            _isLinking = true;
            UpdateButtonState();
            StatusText.Text = string.Empty;
            LinkButton.Content = "Linking...";

            try
            {
                TvLinkResult result = await _service.LinkAsync(code);

                if (result.Success)
                {
                    ActivityLogService.LogTvLinked(code);
                    // The popup is not awaited, so navigation goes on at once.
                    InformationPopup.ShowInformationAsync(result.Message ?? "Your TV is now linked to this account.");

                    // Without back history the boxes are cleared so another code can be entered.
                    if (NavigationService != null && NavigationService.CanGoBack)
                        NavigationService.GoBack();
                    else
                        ClearCode();
                }
                else
                {
                    StatusText.Text = result.Message;
                    // ClearCode leaves StatusText alone, so the failure message stays visible.
                    ClearCode();
                }
            }
            catch (Exception)
            {
                // After an exception the entered code is kept for a retry.
                StatusText.Text = "Something went wrong. Please try again.";
            }
            finally
            {
                // The flag is reset first, so UpdateButtonState re-enables the button if six
                // digits remain.
                _isLinking = false;
                LinkButton.Content = "Link TV";
                UpdateButtonState();
            }
        }

        // ------------------------------------------------------------------
        // Navigation
        // ------------------------------------------------------------------
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService != null && NavigationService.CanGoBack)
                NavigationService.GoBack();
        }
    }
}
