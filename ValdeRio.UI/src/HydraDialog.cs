namespace ValdeRio.UI;

/// <summary>One button and its answer.</summary>
/// <param name="Label">What the button says.</param>
/// <param name="Result">What the caller gets when it is clicked.</param>
/// <param name="IsPrimary">The answer a press of Enter means. At most one should be primary.</param>
/// <param name="ToolTip">What the button shows when the pointer rests on it.</param>
public sealed record DialogChoice(string Label, object Result, bool IsPrimary = false, string? ToolTip = null);

/// <summary>
/// The confirm-and-explain box: one question, the cause of it in plain words, and one answer per
/// button.
/// </summary>
public partial class HydraDialog : System.Windows.Window
{
    private object? _result;

    private HydraDialog(string caption, string headline, string body, System.Collections.Generic.IReadOnlyList<string>? items, string? footnote, System.Collections.Generic.IReadOnlyList<DialogChoice> choices)
    {
        InitializeComponent();
        Services.WindowTheme.Apply(this);
        Services.WindowTheme.SetCaption(this, caption);

        Headline.Text = headline;
        Body.Text = body;

        // A null or empty list keeps the list collapsed, so no empty box is shown.
        if (items is { Count: > 0 })
        {
            foreach (string item in items)
            {
                ItemList.Items.Add(item);
            }

            ItemList.Visibility = System.Windows.Visibility.Visible;
        }

        // A footnote that is only whitespace is treated the same as none.
        if (!string.IsNullOrWhiteSpace(footnote))
        {
            Footnote.Text = footnote;
            Footnote.Visibility = System.Windows.Visibility.Visible;
        }

        foreach (DialogChoice choice in choices)
        {
            // Every button gets the dialog's own size, so a three-word choice doesn't wrap, and the
            // primary one reads heavier than the rest without growing.
            System.Windows.Controls.Button button = new()
            {
                Content = choice.Label,
                Height = 34,
                MinWidth = 100,
                Padding = new System.Windows.Thickness(14, 4, 14, 4),
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                ToolTip = choice.ToolTip,
                IsDefault = choice.IsPrimary,
                Style = (System.Windows.Style)FindResource(choice.IsPrimary ? "PrimaryButton" : "SmallButton"),
            };

            if (choice.IsPrimary)
            {
                button.FontSize = 13;
            }

            button.Click += (_, _) =>
            {
                // The answer is recorded before closing, because Ask reads _result once ShowDialog
                // returns; a close by any other route leaves it null.
                _result = choice.Result;
                Close();
            };

            Buttons.Children.Add(button);
        }

        // Escape closes without an answer, as the close button does.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
                // Handling the key stops Escape from reaching any control in the dialog after the
                // window has closed.
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Asks the question and returns the answer of the button the user chose, or null when the
    /// window was closed without one.
    /// </summary>
    public static object? Ask(
        System.Windows.Window? owner,
        string caption,
        string headline,
        string body,
        System.Collections.Generic.IReadOnlyList<string>? items,
        string? footnote,
        params DialogChoice[] choices)
    {
        HydraDialog window = new(caption, headline, body, items, footnote, choices);

        // A dialog opened behind its own window is not one.
        if (owner is { IsVisible: true })
        {
            // An owner that is hidden or null is not used; the dialog centres on the screen
            // instead.
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }

        window.ShowDialog();

        return window._result;
    }

    /// <summary>The shape every question in this launcher takes: two choices, the second the one that does it.</summary>
    public static bool Confirm(System.Windows.Window? owner, string title, string message, string detail, string primaryText, string secondaryText = "Cancel", string? note = null) =>
        Ask(owner, title, message, detail, items: null, note, new DialogChoice(secondaryText, false), new DialogChoice(primaryText, true)) is true;
}
